#!/usr/bin/env bash
# Installs what the build, the tests and the start need; safe to run again.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
arch=$(dpkg --print-architecture)
case "$arch" in
  amd64) a32=i386 ;;
  arm64) a32=armhf ;;
  *) a32=$arch ;;
esac
if ! setarch linux32 true 2>/dev/null; then
  echo "this CPU runs no 32-bit code: the 32-bit Mono cannot run here"
  exit 3
fi
mono32=/opt/mono32
stamp=$mono32/.done
if [ ! -f "$stamp" ]; then
  dpkg --add-architecture "$a32"
  apt-get update -q
  libs="libc6 libgcc-s1 libgssapi-krb5-2 libcairo2 libexif12 libgif7 libglib2.0-0 libjpeg62-turbo
    libpng16-16 libtiff6 libx11-6 libfontconfig1 libfreetype6 libxrender1 libxext6 libharfbuzz0b
    libpango-1.0-0 libpangocairo-1.0-0"
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends \
    mono-runtime mono-devel libmono-system-windows-forms4.0-cil libmono-i18n-cjk4.0-cil \
    libmono-system-xml-linq4.0-cil xvfb xauth x11-utils fonts-noto-cjk python3 \
    $(for l in $libs; do echo "$l:$a32"; done)
  # apt cannot install 32-bit mono itself: unpack its packages into one folder
  rm -rf "$mono32" && mkdir -p "$mono32"
  tmp=$(mktemp -d)
  (cd "$tmp" && apt-get download "mono-runtime-sgen:$a32" "mono-runtime-common:$a32" "libgdiplus:$a32")
  for deb in "$tmp"/*.deb; do dpkg -x "$deb" "$mono32"; done
  rm -rf "$tmp"
  sed "s|\$mono_libdir|$mono32/usr/lib|g" "$mono32/etc/mono/config" > "$mono32/config"
  touch "$stamp"
fi
# the console runner of xunit, from NuGet
runner=$here/.tools/xunit.runner.console.2.9.3
if [ ! -f "$runner/tools/net472/xunit.console.exe" ]; then
  mkdir -p "$here/.tools"
  tmp=$(mktemp -d)
  cat > "$tmp/fetch.csproj" <<'X'
<Project Sdk="Microsoft.NET.Sdk">
  <PropertyGroup><TargetFramework>net48</TargetFramework></PropertyGroup>
  <ItemGroup><PackageDownload Include="xunit.runner.console" Version="[2.9.3]" /></ItemGroup>
</Project>
X
  dotnet restore "$tmp/fetch.csproj" --packages "$tmp/pkgs" >/dev/null
  rm -rf "$runner" && cp -r "$tmp/pkgs/xunit.runner.console/2.9.3" "$runner"
  rm -rf "$tmp"
fi
