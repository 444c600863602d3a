#!/bin/sh
# Rebuilds LocalData/Application/DranoRenZone.zip from stubs/DranoRenZone (the
# stand-in game, exec bit kept) and writes its SHA-256 into LocalData/manifest.json.
set -e
cd "$(dirname "$0")/.."
python3 - <<'PY'
import hashlib, json, zipfile
zip_path = "LocalData/Application/DranoRenZone.zip"
with zipfile.ZipFile(zip_path, "w", zipfile.ZIP_DEFLATED) as archive:
    archive.write("stubs/DranoRenZone/Windows/DranoRenZone.exe", "Windows/DranoRenZone.exe")
checksum = hashlib.sha256(open(zip_path, "rb").read()).hexdigest()
with open("LocalData/manifest.json") as f:
    manifest = json.load(f)
manifest["client"]["checksum"] = checksum
with open("LocalData/manifest.json", "w") as f:
    json.dump(manifest, f, indent=2, ensure_ascii=False)
    f.write("\n")
print(checksum)
PY
