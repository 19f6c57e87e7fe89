#!/bin/sh
# Part of the printing stand-ins: adds a CUPS queue for each Win32_Printer of the WMI stand-in's
# repository, so that the installed-printer list (read from CUPS under Mono) holds them.
# Usage: stubs/cups-queues.sh [repository]   (default: $WMI_REPOSITORY)
repo="${1:-$WMI_REPOSITORY}"
grep '^Win32_Printer	' "$repo" | tr '\t' '\n' | sed -n 's/^Name=//p' | while IFS= read -r name; do
  lpadmin -p "$name" -E -v file:///dev/null || exit 1
done
