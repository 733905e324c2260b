#!/bin/sh
# The tests' browser: records the address it was asked to open.
echo "$1" > "${TMPDIR:-/tmp}/onetouch-tests-browser.url"
