# Stand-in for the signal side of the Meldalix audio analyser (and of the legacy Essentia script,
# which uses it too): decoding to mono float samples, waveform peaks and bands, tempo from the
# autocorrelation of an onset envelope, and key from an averaged chroma vector compared with the
# Krumhansl-Kessler key profiles.
import shutil
import subprocess
import wave

import numpy as np


class DecodeError(Exception):
    """The file itself cannot be read as audio."""


class MissingFfmpeg(Exception):
    """The file is not a plain PCM WAV and ffmpeg is not on PATH to decode it."""


def _is_riff_wave(path):
    try:
        with open(path, "rb") as f:
            head = f.read(12)
    except OSError:
        return False
    return head[:4] == b"RIFF" and head[8:12] == b"WAVE"


def _read_wav(path):
    with wave.open(path, "rb") as w:
        channels, width, rate = w.getnchannels(), w.getsampwidth(), w.getframerate()
        raw = w.readframes(w.getnframes())
    if width == 1:
        x = (np.frombuffer(raw, np.uint8).astype(np.float32) - 128.0) / 128.0
    elif width == 2:
        x = np.frombuffer(raw, "<i2").astype(np.float32) / 32768.0
    elif width == 3:
        b = np.frombuffer(raw[: len(raw) // 3 * 3], np.uint8).reshape(-1, 3).astype(np.int32)
        v = b[:, 0] | (b[:, 1] << 8) | (b[:, 2] << 16)
        x = (np.where(v & 0x800000, v - 0x1000000, v)).astype(np.float32) / 8388608.0
    elif width == 4:
        x = np.frombuffer(raw, "<i4").astype(np.float32) / 2147483648.0
    else:
        raise DecodeError(f"unsupported WAV sample width: {width} bytes")
    x = x[: len(x) // channels * channels].reshape(-1, channels).mean(axis=1)
    return x.astype(np.float32), rate


def decode(path, rate=22050):
    """Mono samples in [-1, 1] and their sample rate."""
    try:
        return _read_wav(path)
    except (wave.Error, EOFError) as e:
        wav_error = e
    ffmpeg = shutil.which("ffmpeg")
    if ffmpeg is None:
        # A RIFF/WAVE file that wave could not read for any reason other than its encoding is
        # broken; everything else needs a decoder this machine lacks.
        if _is_riff_wave(path) and not str(wav_error).startswith("unknown format"):
            raise DecodeError(f"unreadable WAV: {str(wav_error) or 'the file ends too early'}")
        raise MissingFfmpeg("brak ffmpeg — plik nie jest zwykłym WAV PCM, nie ma czym go zdekodować")
    # rematrix_maxval=1 makes the mono downmix an average of the channels, as for WAV above.
    r = subprocess.run([ffmpeg, "-nostdin", "-v", "error", "-i", path, "-vn",
                        "-af", "aresample=rematrix_maxval=1", "-ac", "1", "-ar", str(rate),
                        "-f", "f32le", "-"], capture_output=True)
    if r.returncode != 0:
        lines = r.stderr.decode("utf-8", "replace").strip().splitlines()
        raise DecodeError("ffmpeg: " + (lines[-1] if lines else f"exit code {r.returncode}"))
    return np.frombuffer(r.stdout, "<f4").astype(np.float32), rate


def _downsample(x, rate, target):
    """Integer decimation by block averaging (a crude low-pass), enough for tempo and key."""
    k = max(1, int(round(rate / target)))
    n = len(x) // k * k
    return x[:n].reshape(-1, k).mean(axis=1), rate / k


def _stft_mag(y, frame, hop):
    """Magnitude spectra of Hann-windowed frames, shape (frames, frame // 2 + 1)."""
    if len(y) < frame:
        y = np.pad(y, (0, frame - len(y)))
    count = 1 + (len(y) - frame) // hop
    window = np.hanning(frame).astype(np.float32)
    out = np.empty((count, frame // 2 + 1), np.float32)
    step = max(1, 4_000_000 // frame)  # frames per block, to bound memory on long files
    for start in range(0, count, step):
        idx = np.arange(start, min(count, start + step))[:, None] * hop + np.arange(frame)
        out[start:start + len(idx)] = np.abs(np.fft.rfft(y[idx] * window, axis=1))
    return out


def _bucket_max(values, starts):
    """Maximum of values over [starts[i], starts[i+1]); a bucket with no item takes the next one."""
    starts = np.minimum(starts, len(values) - 1)
    return np.maximum.reduceat(values, starts)


def waveform(x, rate, count):
    """count abs-max peaks (full scale = 1) and low/mid/high band levels per bucket."""
    if len(x) == 0 or count <= 0:
        return [], {"low": [], "mid": [], "high": []}
    edges = np.linspace(0, len(x), count + 1).astype(np.int64)[:-1]
    peaks = _bucket_max(np.abs(x), edges)
    y, r = _downsample(x, rate, 22050)
    frame, hop = 512, 256
    spec = _stft_mag(y, frame, hop) ** 2
    freqs = np.fft.rfftfreq(frame, 1.0 / r)
    window = np.hanning(frame)
    # Band level scaled so that a full-scale sine inside the band reads 1.
    scale = 4.0 / (frame * float(np.sum(window ** 2)))
    frame_at = (edges / (len(x) / max(len(y), 1)) // hop).astype(np.int64)
    bands = {}
    for name, lo, hi in (("low", 0, 250), ("mid", 250, 4000), ("high", 4000, r)):
        level = np.sqrt(spec[:, (freqs >= lo) & (freqs < hi)].sum(axis=1) * scale)
        bands[name] = [round(float(v), 3) for v in _bucket_max(level, frame_at)]
    return [round(float(v), 3) for v in peaks], bands


def tempo(x, rate):
    """(bpm, confidence 0-1), or (None, 0) when the recording is too short or has no pulse."""
    y, r = _downsample(x, rate, 11025)
    hop = 128
    fps = r / hop
    if len(y) < 6 * r:
        return None, 0.0
    spec = np.log1p(10.0 * _stft_mag(y, 1024, hop))
    flux = np.maximum(np.diff(spec, axis=0), 0.0).sum(axis=1)
    # Remove the slow loudness trend so that only onsets remain.
    width = max(1, int(fps * 0.4))
    env = flux - np.convolve(flux, np.ones(width) / width, mode="same")
    env = np.maximum(env, 0.0)
    env -= env.mean()
    n = len(env)
    spectrum = np.fft.rfft(env, 2 * n)
    ac = np.fft.irfft(spectrum * np.conj(spectrum))[:n] / (n - np.arange(n))
    if ac[0] <= 0:
        return None, 0.0
    ac /= ac[0]
    bpms = np.arange(60.0, 200.0001, 0.05)
    lags = fps * 60.0 / bpms
    # Each candidate is scored on its first four beat multiples, which sharpens the estimate.
    multiples = [k * lags for k in range(1, 5)]
    score = np.mean([np.interp(m, np.arange(n), ac, right=0.0) for m in multiples], axis=0)
    # A log-normal preference around 128 BPM settles the octave (64 / 128 / 256) ambiguity.
    prior = np.exp(-0.5 * np.log2(bpms / 128.0) ** 2)
    best = int(np.argmax(score * prior))
    if score[best] <= 0:
        return None, 0.0
    # Refine around the winner on every beat multiple that fits in half the envelope.
    fine = np.arange(bpms[best] - 0.5, bpms[best] + 0.5001, 0.01)
    period = fps * 60.0 / fine
    count = max(4, int(n / 2 / period.max()))
    refined = np.mean([np.interp(k * period, np.arange(n), ac, right=0.0) for k in range(1, count + 1)], axis=0)
    bpm = float(fine[int(np.argmax(refined))])
    return round(bpm, 2), round(float(np.clip(score[best], 0.0, 1.0)), 2)


NOTES = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"]
# Krumhansl-Kessler probe-tone profiles, tonic first.
MAJOR = np.array([6.35, 2.23, 3.48, 2.33, 4.38, 4.09, 2.52, 5.19, 2.39, 3.66, 2.29, 2.88])
MINOR = np.array([6.33, 2.68, 3.52, 5.38, 2.60, 3.53, 2.54, 4.75, 3.98, 2.69, 3.34, 3.17])


def camelot(tonic, minor):
    major_tonic = (tonic + 3) % 12 if minor else tonic
    number = (8 + 7 * major_tonic) % 12 or 12
    return f"{number}{'A' if minor else 'B'}"


def key(x, rate):
    """(tonic 0-11 with C = 0, minor, correlation 0-1), or None when shorter than 2 s or silent."""
    y, r = _downsample(x, rate, 11025)
    if len(y) < 2 * r:
        return None
    frame = 8192
    spec = _stft_mag(y, frame, frame // 2)
    freqs = np.fft.rfftfreq(frame, 1.0 / r)
    sel = (freqs >= 55.0) & (freqs <= 3520.0)
    pitch_class = np.round(69 + 12 * np.log2(freqs[sel] / 440.0)).astype(int) % 12
    mapping = np.zeros((int(sel.sum()), 12), np.float32)
    mapping[np.arange(len(pitch_class)), pitch_class] = 1.0
    chroma = spec[:, sel] @ mapping
    peak = chroma.max(axis=1)
    loud = peak > peak.max() * 1e-3 if len(peak) and peak.max() > 0 else np.zeros(len(peak), bool)
    if not loud.any():
        return None
    mean = (chroma[loud] / peak[loud, None]).mean(axis=0)
    best = None
    for minor, profile in ((False, MAJOR), (True, MINOR)):
        for tonic in range(12):
            c = float(np.corrcoef(mean, np.roll(profile, tonic))[0, 1])
            if best is None or c > best[2]:
                best = (tonic, minor, c)
    return best[0], best[1], round(max(0.0, min(1.0, best[2])), 2)
