internal partial class Module1
{
    // InnerLinkList: +0 first node, +4 last node, +8 count. Node (12 bytes): +0 next,
    // +4 previous, +8 element. The list owns its nodes, not the elements.
    internal static unsafe partial CCC.InnerLinkList* ListInit(CCC.InnerLinkList* list)
    {
        *(void**)list = null;
        *(void**)((nint)list + 4) = null;
        *(uint*)((nint)list + 8) = 0u;
        return list;
    }

    internal static unsafe partial void ListFree(CCC.InnerLinkList* list)
    {
        ListClear(list);
    }

    internal static unsafe partial void ListClear(CCC.InnerLinkList* list)
    {
        void* node = *(void**)list;
        while (node != null)
        {
            void* next = *(void**)node;
            delete(node);
            node = next;
        }
        ListInit(list);
    }

    internal static unsafe partial uint ListCount(CCC.InnerLinkList* list)
    {
        return *(uint*)((nint)list + 8);
    }

    internal static unsafe void* ListNodeAt(CCC.InnerLinkList* list, uint pos)
    {
        if (pos >= ListCount(list))
        {
            return null;
        }
        void* node = *(void**)list;
        for (uint index = 0u; index < pos; index++)
        {
            node = *(void**)node;
        }
        return node;
    }

    internal static unsafe partial void* ListAt(CCC.InnerLinkList* list, uint pos)
    {
        void* node = ListNodeAt(list, pos);
        return node == null ? null : *(void**)((nint)node + 8);
    }

    internal static unsafe partial void ListAppend(CCC.InnerLinkList* list, void* element)
    {
        void* node = @new(12u);
        void* last = *(void**)((nint)list + 4);
        *(void**)node = null;
        *(void**)((nint)node + 4) = last;
        *(void**)((nint)node + 8) = element;
        if (last == null)
        {
            *(void**)list = node;
        }
        else
        {
            *(void**)last = node;
        }
        *(void**)((nint)list + 4) = node;
        *(uint*)((nint)list + 8) = ListCount(list) + 1u;
    }

    internal static unsafe partial bool ListRemove(CCC.InnerLinkList* list, uint pos)
    {
        void* node = ListNodeAt(list, pos);
        if (node == null)
        {
            return false;
        }
        void* next = *(void**)node;
        void* previous = *(void**)((nint)node + 4);
        if (previous == null)
        {
            *(void**)list = next;
        }
        else
        {
            *(void**)previous = next;
        }
        if (next == null)
        {
            *(void**)((nint)list + 4) = previous;
        }
        else
        {
            *(void**)((nint)next + 4) = previous;
        }
        delete(node);
        *(uint*)((nint)list + 8) = ListCount(list) - 1u;
        return true;
    }
}
