#!/bin/sh
# Builds the stand-in OpenTAP package (a zip of the stand-in `tap` and Packages/OpenTAP/package.xml) into the
# installer's payload, src/Payload/opentap/X64/opentap.TapPackage, so the installer finds it there and does not download.
set -e
here=$(cd "$(dirname "$0")" && pwd)
package=$here/../../src/Payload/opentap/X64/opentap.TapPackage
staging=$(mktemp -d)
trap 'rm -rf "$staging"' EXIT

mkdir -p "$staging/Packages/OpenTAP" "$(dirname "$package")"
cp "$here/tap" "$staging/tap"
chmod 755 "$staging/tap"
printf '<?xml version="1.0" encoding="utf-8"?>\n<Package Name="OpenTAP" Version="9.29.0" xmlns="http://opentap.io/schemas/package" />\n' \
    > "$staging/Packages/OpenTAP/package.xml"
rm -f "$package"
(cd "$staging" && zip -qr "$package" tap Packages)
echo "Built $package"
