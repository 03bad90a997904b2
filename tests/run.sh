#!/usr/bin/env bash
# Builds ConsoleApp and the stand-in upload server, starts the stand-in on a loopback port, runs the
# built ConsoleApp.exe under Mono on files made in a temporary folder, then stops the stand-in.
set -u
cd "$(dirname "$0")/.."
dotnet build src/ConsoleApp.csproj -c Release -nologo -v q || exit 1
dotnet build stubs/UploadServer -c Release -nologo -v q || exit 1

tmp=$(mktemp -d)
server=""
trap '[ -n "$server" ] && kill "$server" 2>/dev/null; wait; rm -rf "$tmp"' EXIT
dotnet stubs/UploadServer/bin/Release/net10.0/UploadServer.dll --urls http://127.0.0.1:0 --store "$tmp/store" > "$tmp/server.log" 2>&1 &
server=$!
for _ in $(seq 100); do
    url=$(grep -o 'http://127.0.0.1:[0-9]*' "$tmp/server.log" | head -n 1)
    [ -n "$url" ] && break
    sleep 0.2
done
[ -n "$url" ] || { cat "$tmp/server.log"; echo "the stand-in did not start"; exit 1; }

passed=0
failed=0
check() {   # check NAME CONDITION...: counts the test as passed when the condition holds
    local name=$1; shift
    if "$@"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $name"; cat "$tmp/out"; fi
}
run() {     # runs ConsoleApp.exe with the given arguments, its output in $tmp/out
    MONO_IOMAP=all mono src/bin/Release/net48/ConsoleApp.exe "$@" > "$tmp/out" 2>&1
}
# The document's companion names that TS2Log deletes, for the document rapport.v2.doc.
companions="rapport.v2.kini rapport.v2.kdt rapport.v2.ktxt rapport.v2.pdf rapport.v2.docx rapport.v2.kmsg
    rapport.v2.khtm consoleapp.zip rapport.v2.kerr rapport.v2.kok rapport.v2Modif.docm rapport.v2Source.docm rapport.v2.docm"
fresh() {   # a new folder $w holding rapport.v2.doc, its companions, an unrelated file and rapport.v2/
    w=$(mktemp -d "$tmp/w.XXXX")
    head -c 5000 /dev/urandom > "$w/rapport.v2.doc"
    for f in $companions autre.kini; do echo x > "$w/$f"; done
    mkdir "$w/rapport.v2" && echo x > "$w/rapport.v2/inside.txt"
}
none_left() { for f in $companions; do [ ! -e "$w/$f" ] || return 1; done; }
all_left() { for f in $companions; do [ -e "$w/$f" ] || return 1; done; }

fresh; run "$w/rapport.v2.doc" "$url/upload" 0042 Archive
check "upload with four arguments stores the document under the given codeag" eval \
    'cmp -s "$w/rapport.v2.doc" "$tmp/store/0042/rapport.v2.doc" && grep -q "Stored rapport.v2.doc: 5000 bytes, codeag 0042" "$tmp/out" &&
     grep -q "Durée PostAsync (ms)" "$tmp/out" && grep -q "Durée globale (ms)" "$tmp/out" && all_left'

fresh; run "$w/rapport.v2.doc" "$url"
check "upload with two arguments stores under 9998" eval \
    'cmp -s "$w/rapport.v2.doc" "$tmp/store/9998/rapport.v2.doc" && all_left'

fresh; run "$w/rapport.v2.doc" "$url" 0043 TS2Log
check "TS2Log uploads, then deletes the document, its companions and its folder" eval \
    '[ -f "$tmp/store/0043/rapport.v2.doc" ] && [ ! -e "$w/rapport.v2.doc" ] && none_left && [ ! -e "$w/rapport.v2" ] && [ -f "$w/autre.kini" ]'

fresh; rm "$w/rapport.v2.doc"; run "$w/rapport.v2.doc" "$url" 0044 TS2Log
check "a missing document with TS2Log is not posted but its companions go" eval \
    '! grep -q "before POST" "$tmp/out" && [ ! -e "$tmp/store/0044" ] && none_left && [ ! -e "$w/rapport.v2" ]'

fresh; echo x > "$tmp/store/0047"; run "$w/rapport.v2.doc" "$url" 0047 TS2Log
check "an error status from the server (its 0047 folder is a file) keeps the document and its companions" eval \
    'grep -q "StatusCode: 500" "$tmp/out" && grep -q "Exception testprog" "$tmp/out" && [ -f "$w/rapport.v2.doc" ] && all_left && [ -d "$w/rapport.v2" ]'

fresh; mkdir "$w/rapport.v2/sub"; run "$w/rapport.v2.doc" "$url" 0045 TS2Log
check "a subfolder left in the document's folder ends in Exception testprog" grep -q "Exception testprog" "$tmp/out"
run
check "no arguments end in Exception testprog" grep -q "Exception testprog" "$tmp/out"
fresh; run "$w/rapport.v2.doc" http://127.0.0.1:9/ 0046 Archive
check "an unreachable server ends in Exception testprog" grep -q "Exception testprog" "$tmp/out"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
