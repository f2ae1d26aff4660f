#!/bin/sh
# Stand-in for wbem\mofcomp.exe, as the provider starts it: runs the mofcomp stand-in beside it.
exec "$(dirname "$0")/mofcomp" "$@"
