# Stand-in for the Meldalix audio analyser package that the program runs as
# `python -m analyzer analyze <file> --json [--decoded-wav <wav>] [--peaks N]` from
# <analysisRoot>/to-cloud-services. The real one is not available here; this one does the same
# job with numpy only: decode (WAV natively, anything else through ffmpeg), waveform peaks, tempo
# and key. core.py has the signal work, __main__.py the command line and the JSON contract.
VERSION = "0.1.0-standin"
