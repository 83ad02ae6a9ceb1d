#!/usr/bin/env bash
# Stand-in for the product's installer, which can't be had here: it lays out what the installer
# would leave for the updater's first start.
#   install.sh BUILD_DIR INSTALL_DIR [VERSION]
# - copies the built program (Updater.exe, its .config and the two DLLs) into INSTALL_DIR;
# - sets HKCU\Software\Updater\Install_Dir (App.config's YYRegKey) to INSTALL_DIR, in Mono's
#   registry under ~/.mono/registry;
# - stages the first release, Original-VERSION.zip of the built program with the password that
#   HandleUpgradeZip gives Original zips, and its receipt in ~/.local/share/Updater/UpgradeZip.
set -euo pipefail
build=$(cd "$1" && pwd)
mkdir -p "$2"
install=$(cd "$2" && pwd)
version=${3:-1.0.0.0}
files=(Updater.exe Updater.exe.config BouncyCastle.Crypto.dll ICSharpCode.SharpZipLib.dll)

for f in "${files[@]}"; do cp "$build/$f" "$install/"; done

reg="$HOME/.mono/registry/CurrentUser/software/updater"
mkdir -p "$reg"
printf '<values>\n<value name="Install_Dir"\ntype="string">%s</value>\n</values>\n' "$install" > "$reg/values.xml"

stage="${XDG_DATA_HOME:-$HOME/.local/share}/Updater/UpgradeZip"
mkdir -p "$stage"
rm -f "$stage/Original-$version.zip"
(cd "$build" && zip -q -P '<ORIGINAL_ZIP_PASSWORD>' "$stage/Original-$version.zip" "${files[@]}")
printf 'Version %s\tOriginal-%s\t.zip\n' "$version" "$version" > "$stage/install.yyreceipt"
echo "installed into $install, first release staged in $stage"
