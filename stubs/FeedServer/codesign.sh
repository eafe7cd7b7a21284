#!/bin/sh
# Stand-in for the macOS codesign tool, written by the feed server stand-in with its list of the files it signed:
# "codesign --verify FILE" succeeds only for a file whose SHA-256 is on that list.
[ "$1" = "--verify" ] && [ -f "$2" ] && grep -qx "$(sha256sum "$2" | cut -d' ' -f1)" "SIGNED_LIST"
