# Náhrada aktualizačního serveru: zabalí složku hry do builds/<buildId>.zip, zapíše vedle release.json a podává obojí přes HTTP na 127.0.0.1.
# Použití: python3 stubs/release_server.py <složka hry> <port> <verze> <buildId>
import functools, hashlib, http.server, json, os, sys, tempfile, zipfile

game, port, version, build = sys.argv[1:5]
def sha(path):
    with open(path, 'rb') as f: return hashlib.sha256(f.read()).hexdigest()
out = tempfile.mkdtemp(); os.mkdir(os.path.join(out, 'builds'))
archive = os.path.join(out, 'builds', build + '.zip')
files = []
with zipfile.ZipFile(archive, 'w', zipfile.ZIP_DEFLATED) as z:
    for folder, _, names in os.walk(game):
        for name in names:
            path = os.path.join(folder, name); relative = os.path.relpath(path, game).replace(os.sep, '/')
            z.write(path, relative); files.append({'path': relative, 'bytes': os.path.getsize(path), 'sha256': sha(path)})
with open(os.path.join(game, 'Dallelia_Data/StreamingAssets/launcher-handoff.json')) as f: handoff = json.load(f)
release = {'version': version, 'buildId': build, 'protocol': handoff['protocol'], 'handoff': handoff['handoff'],
           'archiveBytes': os.path.getsize(archive), 'archiveSha256': sha(archive), 'files': files}
with open(os.path.join(out, 'release.json'), 'w') as f: json.dump(release, f)
http.server.ThreadingHTTPServer(('127.0.0.1', int(port)), functools.partial(http.server.SimpleHTTPRequestHandler, directory=out)).serve_forever()
