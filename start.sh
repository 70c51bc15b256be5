#!/usr/bin/env bash
# Builds and starts the launcher with the stand-ins from stubs/: the stand-in game published to a
# local feed (.run/feed, once; see README for a newer version), the stand-in game server on this
# machine and the sample news listing. Arguments go on to the launcher.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Spinlock.slnx --nologo -v quiet
bin=bin/Debug/net10.0
export SPINLOCK_GAME_FEED="${SPINLOCK_GAME_FEED:-$PWD/.run/feed}"
export SPINLOCK_NEWS_URL="${SPINLOCK_NEWS_URL:-$PWD/stubs/news/news.json}"
[ -f "$SPINLOCK_GAME_FEED/release.json" ] ||
  dotnet stubs/Publisher/$bin/Publisher.dll game stubs/game "$(cat stubs/game/version.txt)" "$SPINLOCK_GAME_FEED"
dotnet stubs/Server/$bin/Server.dll --name "Stand-in Arena" --map Foundry --mode "Team Spin" --players 7 \
  --capacity 16 --phase "Round 2" --time-left 245 --message "Welcome to the stand-in server." --version 1.0.0 &
trap 'kill $! 2>/dev/null' EXIT
dotnet src/Launcher/$bin/Spinlock.Launcher.dll "$@"
