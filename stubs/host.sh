#!/bin/bash
# Stand-in for the Windows host that the program expects: runs its arguments (mono with the exe,
# dotnet test, ...) on this machine's replacements for it.
# - MONO_IOMAP=all lets Mono open the paths that the program joins with backslashes.
# - LD_PRELOAD loads stubs/hostshim.c (built here with gcc into stubs/.build), so that a
#   pseudo-terminal serves as a COM port. MONO_CFG_DIR points at a copy of /etc/mono (links) with
#   a config for System.Windows.Forms whose libX11 dllmap sends XIfEvent to the library's
#   bounded_XIfEvent: the assembly's own dllmap for libX11 is consulted before the global one, so
#   the entry has to stand in the assembly's config.
# - When DISPLAY is unset, an Xvfb display is started for the command and stopped after it.
set -eu
stubs=$(cd "$(dirname "$0")" && pwd)
build="$stubs/.build"
mkdir -p "$build"
if [ ! -f "$build/libhostshim.so" ] || [ "$stubs/hostshim.c" -nt "$build/libhostshim.so" ]; then
	gcc -shared -fPIC -O2 -o "$build/libhostshim.so" "$stubs/hostshim.c" -ldl -lX11
fi
config="$build/etc/mono"
mkdir -p "$config/assemblies/System.Windows.Forms"
ln -sfn /etc/mono/* "$config"
cat > "$config/assemblies/System.Windows.Forms/System.Windows.Forms.config" <<CONFIG
<configuration>
	<dllmap dll="libX11" target="libX11.so.6">
		<dllentry dll="$build/libhostshim.so" name="XIfEvent" target="bounded_XIfEvent"/>
	</dllmap>
</configuration>
CONFIG
if [ -z "${DISPLAY:-}" ]; then
	displayfile=$(mktemp)
	Xvfb -displayfd 3 -screen 0 1280x1024x24 -nolisten tcp 3>"$displayfile" 2>/dev/null &
	xvfb=$!
	trap 'kill $xvfb; wait $xvfb; rm -f "$displayfile"' EXIT
	while [ ! -s "$displayfile" ]; do sleep 0.1; done
	export DISPLAY=":$(cat "$displayfile")"
fi
export MONO_IOMAP=all
export MONO_CFG_DIR="$build/etc"
export LD_PRELOAD="$build/libhostshim.so${LD_PRELOAD:+:$LD_PRELOAD}"
"$@"
