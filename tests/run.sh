#!/usr/bin/env bash
# Tests: baut das Startprogramm und startet es unter Mono wie ein Benutzer,
# mit einem frischen HOME und ohne Eingabe (dann wartet es auf keine Taste).
set -u
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q >/dev/null || { echo "Build fehlgeschlagen"; echo "0 passed, 1 failed"; exit 1; }
exe="$PWD/src/bin/Debug/net48/Hydra Endu Manager.exe"
t=$(mktemp -d); trap 'rm -rf "$t"' EXIT
home="$t/.local/share/Hydra-Endu-Manager"
pass=0; fail=0
start() { out=$(cd "$t" && env -u XDG_DATA_HOME HOME="$t" mono "$@" </dev/null 2>&1); code=$?; }
has() { grep -qF -- "$1" <<<"$out"; }
ok() {
    if eval "$2"; then pass=$((pass + 1)); else fail=$((fail + 1)); printf 'FEHLER: %s (Code %s)\n%s\n' "$1" "$code" "$out"; fi
}

start "$exe" a "b c" 'x"y'
ok "Erster Start installiert und startet die Telemetrie" '[ $code = 0 ] && has "Neue Version wird eingerichtet" &&
    has "Installiert in $home" && has "Argumente: [\"a\", \"b c\", \"xy\"]" && has "Ordner: $home" &&
    [ -f "$home/lmu_telemetry.py" ] && [ -f "$home/config.json" ] && [ -f "$home/python/python.exe" ] &&
    [ -f "$home/Hydra Endu Manager.exe" ] && grep -Eqx "[0-9A-F]{64}" "$home/version.txt" &&
    [ ! -e "$home/Hydra-Endu-Manager" ]'

start "$home/Hydra Endu Manager.exe"
ok "Zweiter Start aus dem Programmordner entpackt nicht neu" '[ $code = 0 ] &&
    ! has "Neue Version" && has "Platzhalter der Telemetrie"'

echo alt > "$home/version.txt"; echo '{"eigen": 1}' > "$home/config.json"; echo kaputt > "$home/lmu_telemetry.py"
start "$exe"
ok "Neue Version: neu entpackt, eigene config.json bleibt" '[ $code = 0 ] && has "Neue Version" &&
    has "Einstellungen: {\"eigen\": 1}" && [ "$(cat "$home/config.json")" = "{\"eigen\": 1}" ] &&
    cmp -s "$home/lmu_telemetry.py" stubs/paket/Hydra-Endu-Manager/lmu_telemetry.py'

rm "$home/config.json"
start "$exe"
ok "Rueckgabewert der Telemetrie kommt zurueck" '[ $code != 0 ] && ! has "Fehler beim Start"'

rm "$home/python/python.exe"
start "$exe"
ok "Fehlendes Python meldet Fehler beim Start" '[ $code = 1 ] && has "Fehler beim Start:"'

echo "$pass passed, $fail failed"
[ $fail = 0 ]
