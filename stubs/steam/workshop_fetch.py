#!/usr/bin/env python3
"""Stand-in for Steam's Workshop download, run by the stand-in steam_api64.dll: fetches one item's
archive from the stand-in server (the current release's manifest names it) and unpacks it into
<folder>/mods, as Steam lays out a Workshop item. Exits 1 when the item cannot be had, or when
STANDIN_WORKSHOP_FAIL names it.
Usage: workshop_fetch.py --ca <ca.crt> <id> <folder>"""
import base64, io, json, os, shutil, ssl, sys, urllib.request, zipfile


def main():
    ca, item_id, folder = sys.argv[2], sys.argv[3], sys.argv[4]
    if os.environ.get("STANDIN_WORKSHOP_FAIL") == item_id:
        return 1
    context = ssl.create_default_context(cafile=ca)
    get = lambda url: urllib.request.urlopen(url, context=context, timeout=60).read()
    release = json.loads(base64.b64decode(json.loads(get("https://mirror.valtario.example/valtario/release.json"))["payload"]))
    items = [i for i in json.loads(get(release["manifestUrl"]))["items"] if i["id"] == item_id]
    if not items:
        return 1
    archive = zipfile.ZipFile(io.BytesIO(get(items[0]["url"])))
    shutil.rmtree(folder, ignore_errors=True)
    archive.extractall(os.path.join(folder, "mods"))
    return 0


if __name__ == "__main__":
    try:
        sys.exit(main())
    except Exception as error:
        print("workshop fetch failed: %s" % error, file=sys.stderr)
        sys.exit(1)
