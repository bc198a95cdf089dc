#!/bin/sh
# Stand-in for the desktop web browser, reached through xdg-open via $BROWSER. Every URL it is
# given is appended to $FENDANIX_BROWSER_LOG (default /tmp/fendanix-browser.txt); the sign-in
# stand-in's verification page is also visited, which approves the pending device code.
echo "$1" >> "${FENDANIX_BROWSER_LOG:-/tmp/fendanix-browser.txt}"
case "$1" in
  https://login.microsoftonline.com/*) curl -s "$1" > /dev/null ;;
esac
exit 0
