# Stand-in for the legacy Essentia analysis script that the program runs as
#   <HYDRATION_HOME or ~/.hydration>/venv/bin/python <analysisRoot>/tools/analyze_audio.py <file>
# It prints one JSON object: {"bpm": 128.0, "key": "A minor", "key_strength": 0.71}, or
# {"error": "..."} when the file cannot be analysed (exit 0 in both cases). A missing numpy is
# reported on stderr with exit 1. The signal work is shared with the analyzer stand-in in
# ../to-cloud-services/analyzer/core.py.
import json
import os
import sys

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "to-cloud-services"))
try:
    from analyzer import core
except ImportError as e:
    print(f"analyze_audio: {e} (numpy is needed: apt-get install python3-numpy)", file=sys.stderr)
    sys.exit(1)


def main(argv):
    if len(argv) != 1:
        print("usage: analyze_audio.py <audio file>", file=sys.stderr)
        return 1
    try:
        x, rate = core.decode(argv[0])
        bpm, _ = core.tempo(x, rate)
        found = core.key(x, rate)
        if bpm is None or found is None:
            raise core.DecodeError("no tempo or key found (too short, silent or without pulse)")
        tonic, minor, strength = found
        result = {"bpm": bpm, "key": core.NOTES[tonic] + (" minor" if minor else " major"),
                  "key_strength": strength}
    except (core.DecodeError, core.MissingFfmpeg, OSError) as e:
        result = {"error": str(e)}
    print(json.dumps(result, ensure_ascii=False))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
