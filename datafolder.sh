#!/usr/bin/env bash
# Prepares the service's data folder, /usr/share/priteZa Server (CommonApplicationData under
# Mono). The code spells that folder "priteZa Server", "PriteZa Server" and "priteza server" and
# its settings file elbeRia.exe.config and ElbeRia.exe.config, one place each on Windows; Mono
# does not map letter case, so these links make the spellings meet here too.
set -eu
data=/usr/share
mkdir -p "$data/priteZa Server"
for alias in "PriteZa Server" "priteza server"; do
    [ -L "$data/$alias" ] || [ ! -e "$data/$alias" ] || { echo "$data/$alias is not a link: move it away" >&2; exit 1; }
    ln -sfn "priteZa Server" "$data/$alias"
done
ln -sfn elbeRia.exe.config "$data/priteZa Server/ElbeRia.exe.config"
