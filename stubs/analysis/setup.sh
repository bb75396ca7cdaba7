#!/bin/sh
# Stand-in for the local-analysis installer (setup.command / setup.bat) that the dashboard runs as
# `/bin/sh <setupScript>` from POST /api/settings/install-local-analysis. The real one builds a
# Python venv and installs the analyser's packages; this one makes what the program then checks:
#   <HYDRATION_HOME or ~/.hydration>/venv/bin/python  -> a python3 that can import numpy
# and it verifies the analysis root the program looks in (MELDALIX_HYDRATION_ANALYSIS_ROOT, else
# this script's folder): to-cloud-services/analyzer (run as `python -m analyzer`) and
# tools/analyze_audio.py. Exit 0 when ready; otherwise a message on stderr and exit 1.
set -eu

fail() { echo "setup: $*" >&2; exit 1; }

here=$(CDPATH= cd -- "$(dirname -- "$0")" && pwd)
root=${MELDALIX_HYDRATION_ANALYSIS_ROOT:-$here}
for f in "$root/to-cloud-services/analyzer/__main__.py" "$root/tools/analyze_audio.py"; do
    [ -f "$f" ] || fail "analysis files missing: $f"
done

if [ -n "${HYDRATION_HOME:-}" ]; then home=$HYDRATION_HOME
elif [ -n "${HOME:-}" ]; then home=$HOME/.hydration
else fail "neither HYDRATION_HOME nor HOME is set"; fi
venv_python=$home/venv/bin/python

if [ -x "$venv_python" ] && "$venv_python" -c "import numpy" 2>/dev/null; then
    echo "setup: $venv_python already works"
else
    # The first python3 that imports numpy; the link points at the interpreter itself, not at a
    # launcher shim.
    python=""
    for candidate in "$(command -v python3 || true)" /usr/bin/python3; do
        [ -n "$candidate" ] && [ -x "$candidate" ] || continue
        if real=$("$candidate" -c "import numpy, sys; print(sys.executable)" 2>/dev/null) && [ -n "$real" ]; then
            python=$real
            break
        fi
    done
    [ -n "$python" ] || fail "no python3 with numpy found (Debian: apt-get install python3-numpy)"
    mkdir -p "$home/venv/bin" || fail "cannot create $home/venv/bin"
    ln -sfn "$python" "$venv_python" || fail "cannot link $venv_python"
    echo "setup: $venv_python -> $python"
fi

# The analyser must import from its working folder, as the program runs it.
(cd "$root/to-cloud-services" && PYTHONDONTWRITEBYTECODE=1 "$venv_python" -c "import analyzer.core") \
    || fail "the analyzer package does not import with $venv_python"
echo "setup: local analysis ready (analysis root $root)"
