#!/bin/sh
# Stand-in for the application's launcher, the program that the updater starts through
# --restart once a release is installed. A release folder holds it as WG2Bot.Launcher.exe.
# It only records that it was started, in launcher-started.log beside itself.
echo "started in $(pwd)" >> "$(dirname "$0")/launcher-started.log"
