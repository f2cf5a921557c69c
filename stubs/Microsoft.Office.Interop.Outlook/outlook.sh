#!/bin/sh
# Plain stand-in for a running Outlook (a host program; not served): StartUpOutlook
# (ZentaTor.MessagingSystemCollaboration.OutlookObjects) looks for a process named OUTLOOK before it lets the
# Outlook back-end connect. This starts such a process, a copy of sleep named OUTLOOK that lasts
# $1 seconds (default: until it is ended), in the background, and prints its process id once that
# process runs as OUTLOOK (before, it may still be the shell, and a handle opened then keeps that name).
# Run it before connecting: `sh outlook.sh`. (Mono names the children of a .NET program by their
# path, so a program that starts this waits for it to end and reads the id.) The back-end's Stop
# closes Outlook only when it shows no window; the stand-in shows its main window.
dir="${TMPDIR:-/tmp}/zentator-outlook"
mkdir -p "$dir"
[ -x "$dir/OUTLOOK" ] || { cp "$(command -v sleep)" "$dir/OUTLOOK.$$" && mv "$dir/OUTLOOK.$$" "$dir/OUTLOOK"; }
"$dir/OUTLOOK" "${1:-infinity}" </dev/null >/dev/null 2>&1 &
until [ "/proc/$!/exe" -ef "$dir/OUTLOOK" ]; do sleep 0.01; done
echo $!
