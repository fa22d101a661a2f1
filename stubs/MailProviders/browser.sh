#!/bin/sh
# Stand-in for the system browser (set as BROWSER for xdg-open): follows the sign-in page's redirect back to the app's loopback port.
state="${MAIL_PROVIDERS_STATE:-${TMPDIR:-/tmp}/mail-providers-stand-in}"
exec curl -sS --fail --location --cacert "$state/ca.pem" --output /dev/null "$1"
