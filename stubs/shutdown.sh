#!/bin/sh
# Stand-in for C:\Windows\System32\shutdown.exe: rebooting is not for this machine, so the request
# is only recorded, one line of arguments each, in shutdown.log in the working folder.
printf '%s\n' "$*" >> shutdown.log
