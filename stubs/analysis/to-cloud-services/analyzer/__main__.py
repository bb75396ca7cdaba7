# Stand-in for the Meldalix analyser's command line:
#   python -m analyzer analyze <file> --json [--decoded-wav <wav>] [--peaks N]
# With --json the last stdout line is the "meldalix.analysis" contract, version 1:
#   {"contract", "version", "track": {"file", "duration_s", "sample_rate"},
#    "bpm": {"value", "confidence"}, "key": {"key" ("Am", "F#"), "camelot", "confidence", "source"},
#    "analyzer": {"version", "tiers"}, "waveform_peaks": [N abs-max values, full scale 1],
#    "waveform_bands": {"low", "mid", "high"}, "warnings": []}
# bpm and key are left out when they cannot be found; the peak vector and bands are empty unless
# --peaks is given. When the file is not a PCM WAV and ffmpeg is missing the contract carries no
# results and a warning starting "brak ffmpeg". Exit codes: 0 contract, 2 refusal
# {"error": "..."} (the file cannot be read), 1 environment fault (message on stderr).
import argparse
import json
import os
import sys

from . import VERSION

try:
    from . import core
except ImportError as e:  # numpy missing
    print(f"analyzer: {e} (numpy is needed: apt-get install python3-numpy)", file=sys.stderr)
    sys.exit(1)


def analyze(path, decoded_wav, peaks):
    contract = {"contract": "meldalix.analysis", "version": 1,
                "analyzer": {"version": VERSION, "tiers": ["dsp"]},
                "waveform_peaks": [], "warnings": []}
    try:
        x, rate = core.decode(decoded_wav or path)
    except core.MissingFfmpeg as e:
        contract["warnings"].append(str(e))
        return contract
    contract["track"] = {"file": os.path.basename(path), "duration_s": round(len(x) / rate, 3),
                         "sample_rate": int(rate)}
    if peaks:
        contract["waveform_peaks"], contract["waveform_bands"] = core.waveform(x, rate, peaks)
    bpm, confidence = core.tempo(x, rate)
    if bpm is None:
        contract["warnings"].append("no tempo found (too short or no pulse)")
    else:
        contract["bpm"] = {"value": bpm, "confidence": confidence}
    found = core.key(x, rate)
    if found is None:
        contract["warnings"].append("no key found (too short or silent)")
    else:
        tonic, minor, strength = found
        contract["key"] = {"key": core.NOTES[tonic] + ("m" if minor else ""),
                           "camelot": core.camelot(tonic, minor), "confidence": strength,
                           "source": "chroma"}
    return contract


def main(argv):
    parser = argparse.ArgumentParser(prog="analyzer")
    commands = parser.add_subparsers(dest="command", required=True)
    a = commands.add_parser("analyze")
    a.add_argument("file")
    a.add_argument("--json", action="store_true")
    a.add_argument("--decoded-wav")
    a.add_argument("--peaks", type=int)
    args = parser.parse_args(argv)
    try:
        if not os.path.isfile(args.file):
            raise core.DecodeError(f"no such file: {args.file}")
        result, code = analyze(args.file, args.decoded_wav, args.peaks), 0
    except core.DecodeError as e:
        result, code = {"error": str(e)}, 2
    if args.json:
        print(json.dumps(result, ensure_ascii=False))
    else:
        print(result.get("error") or
              f"bpm {result.get('bpm', {}).get('value')}  key {result.get('key', {}).get('key')}")
    return code


sys.exit(main(sys.argv[1:]))
