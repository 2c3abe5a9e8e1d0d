#!/bin/bash
# Stand-in for the Windows host that the program expects: runs its arguments (mono with the exe,
# dotnet test, ...) on this machine's replacements for it. MONO_IOMAP=all lets Mono open the paths
# that the program joins with backslashes; when DISPLAY is unset, an Xvfb display is started for
# the command (xvfb-run) and stopped after it.
set -u
export MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then
	exec xvfb-run -a -s "-screen 0 1280x1024x24" "$@"
fi
exec "$@"
