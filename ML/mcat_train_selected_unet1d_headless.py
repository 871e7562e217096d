#!/usr/bin/env python3
"""Headless 1-D U-Net trainer for ComponentAnalysisEditor's AI Pick.

The sheet editor's "AI Train" button exports the checked chromatograms to a JSON file and runs
this script. For every compound it trains a small 1-D U-Net that maps a chromatogram, resampled
and normalised exactly as the program does before inference, to one peak probability per point,
and saves it as ``<output-dir>/unet1d_<SafeName>.onnx`` with the metadata AI Pick and the AI
Inspector read.

Input JSON (UTF-8)::

    {"records": [{"compound": "...", "sample": "...", "rt": [minutes...],
                  "intensity": [values...], "ranges": [[start_min, end_min], ...]}, ...]}

A record with an empty ``ranges`` list is a negative example (no peak). Records are grouped by
compound name ignoring case (as the program's OrdinalIgnoreCase comparison does); a compound
with no marked range at all is skipped.

What the program expects from the model (src/Window2.2.cs PredictRangesWithOnnx and
src/MainWindow.xaml.cs BuildAiInspectionResult):

* one float input ``[1, 1, target_len]``: the chromatogram linearly resampled onto target_len
  evenly spaced points from its first to its last RT, then normalised with robust P10/P99
  (``input_normalization = robust_p10_p99_v1``, the same arithmetic as NormalizeRobustP10P99);
* one float output with target_len values, here sigmoid probabilities in [0, 1];
* ``postprocess_version = 2`` selects the confidence-threshold peak selection;
* ``len_ref`` is written as 0 on purpose: any value above 0 switches AI Pick to the legacy
  fixed-window selection (a window of min(len_ref, len_p95) resampled points that is placed even
  in chromatograms without a peak), which would ignore the confidence selection and the trained
  peak width. The original point counts of the training chromatograms are recorded instead as
  ``source_points_median`` / ``source_points_p95``.

Training per compound: labels are 1 on grid points inside the marked ranges; a stratified
validation split (--validation-ratio, 0 = none); train-only augmentation (--augmentation-copies
copies of every training waveform, shifted by up to +-rt-shift-percent % of the length and
scaled by 0.9-1.1); Adam with optional StepLR; loss = BCE + 0.5 * soft dice. final_loss is the
mean training loss of the last epoch; with --reject-by-loss 1 a model whose final_loss exceeds
--max-final-loss is not saved (an existing file is left as it is).

Progress goes to stdout, one flushed line per event; the last stdout line is
``RESULT saved=<n> rejected=<n> skipped=<n>``. Errors go to stderr. Exit codes: 0 success (also
when compounds were skipped or rejected), 1 input not readable, 2 bad command line,
3 training or export of at least one compound failed.

Training is deterministic for a given ``--seed`` on one machine (CPU only).
"""

import argparse
import inspect
import io
import json
import math
import os
import sys
import time
import traceback
import unicodedata
import warnings

try:
    import numpy as np
    import torch
    import torch.nn as nn
    import torch.nn.functional as F
    import onnx
    from onnx import helper as onnx_helper
except ImportError as import_error:  # pragma: no cover - depends on the machine
    sys.stderr.write("ERROR: this trainer needs numpy, PyTorch and onnx: %s\n" % import_error)
    sys.exit(1)


MODEL_VERSION = "mcat_unet1d_headless_v1"
INPUT_NORMALIZATION = "robust_p10_p99_v1"
POSTPROCESS_VERSION = 2
ONNX_OPSET = 13
MIN_RECORD_POINTS = 10          # the program neither exports nor predicts on fewer points
VALIDATION_THRESHOLD = 0.5      # AppConfig's default ai_min_confidence
DICE_WEIGHT = 0.5
DEFAULT_SEED = 1234

EXIT_INPUT_ERROR = 1
EXIT_TRAINING_ERROR = 3


class InputError(Exception):
    """The input JSON cannot be read or has the wrong shape."""


# --------------------------------------------------------------------------------------------
# Output helpers
# --------------------------------------------------------------------------------------------

def configure_streams():
    """UTF-8 output regardless of the console code page, so compound names never break it."""
    for stream in (sys.stdout, sys.stderr):
        try:
            stream.reconfigure(encoding="utf-8", errors="replace")
        except (AttributeError, ValueError):
            pass


def log(message):
    print(message, flush=True)


def log_error(message):
    sys.stderr.write(message + "\n")
    sys.stderr.flush()


def format_number(value):
    """Invariant text that .NET double.TryParse(NumberStyles.Float, InvariantCulture) reads."""
    value = float(value)
    if math.isnan(value):
        return "NaN"
    if math.isinf(value):
        return "Infinity" if value > 0 else "-Infinity"
    return format(value, ".8g")


# --------------------------------------------------------------------------------------------
# Command line
# --------------------------------------------------------------------------------------------

def parse_args(argv=None):
    parser = argparse.ArgumentParser(
        description="Train one 1-D U-Net ONNX peak model per compound for AI Pick.")
    parser.add_argument("--input", required=True, help="exported training JSON")
    parser.add_argument("--output-dir", required=True, help="folder for unet1d_<name>.onnx")
    parser.add_argument("--epochs", type=int, default=600)
    parser.add_argument("--batch-size", type=int, default=8)
    parser.add_argument("--target-len", type=int, default=2048)
    parser.add_argument("--learning-rate", type=float, default=0.001)
    parser.add_argument("--use-step-lr", type=int, choices=(0, 1), default=1)
    parser.add_argument("--step-size", type=int, default=200)
    parser.add_argument("--gamma", type=float, default=0.3)
    parser.add_argument("--validation-ratio", type=float, default=0.2)
    parser.add_argument("--augmentation-copies", type=int, default=2)
    parser.add_argument("--rt-shift-percent", type=float, default=2.0)
    parser.add_argument("--max-final-loss", type=float, default=0.1)
    parser.add_argument("--reject-by-loss", type=int, choices=(0, 1), default=1)
    parser.add_argument("--seed", type=int, default=DEFAULT_SEED,
                        help="random seed (default %d)" % DEFAULT_SEED)
    args = parser.parse_args(argv)

    checks = [
        (args.epochs >= 1, "--epochs must be at least 1"),
        (args.batch_size >= 1, "--batch-size must be at least 1"),
        (args.target_len >= 16, "--target-len must be at least 16"),
        (math.isfinite(args.learning_rate) and args.learning_rate > 0, "--learning-rate must be > 0"),
        (args.step_size >= 1, "--step-size must be at least 1"),
        (math.isfinite(args.gamma) and args.gamma > 0, "--gamma must be > 0"),
        (0.0 <= args.validation_ratio < 1.0, "--validation-ratio must be in [0, 1)"),
        (args.augmentation_copies >= 0, "--augmentation-copies must be >= 0"),
        (math.isfinite(args.rt_shift_percent) and 0.0 <= args.rt_shift_percent <= 50.0,
         "--rt-shift-percent must be in [0, 50]"),
        (not math.isnan(args.max_final_loss), "--max-final-loss must be a number"),
    ]
    for ok, message in checks:
        if not ok:
            parser.error(message)
    return args


# --------------------------------------------------------------------------------------------
# Input
# --------------------------------------------------------------------------------------------

def read_records(path):
    """Returns the list of raw record dicts; raises InputError when the file is unusable."""
    try:
        with open(path, "r", encoding="utf-8-sig") as handle:
            document = json.load(handle)
    except OSError as error:
        raise InputError("cannot read %s: %s" % (path, error))
    except (ValueError, UnicodeDecodeError) as error:
        raise InputError("%s is not valid UTF-8 JSON: %s" % (path, error))
    if not isinstance(document, dict) or not isinstance(document.get("records"), list):
        raise InputError('%s has no "records" list' % path)
    return document["records"]


def parse_record(raw, index):
    """Validates one record. Returns (record dict, None) or (None, reason)."""
    if not isinstance(raw, dict):
        return None, "record %d is not an object" % index
    compound = raw.get("compound")
    compound = "" if compound is None else str(compound)
    sample = raw.get("sample")
    sample = "" if sample is None else str(sample)
    try:
        rt = np.asarray(raw.get("rt"), dtype=np.float64).reshape(-1)
        intensity = np.asarray(raw.get("intensity"), dtype=np.float64).reshape(-1)
    except (TypeError, ValueError):
        return None, "record %d (%s / %s) has non-numeric rt or intensity" % (index, compound, sample)
    if rt.shape != intensity.shape:
        return None, "record %d (%s / %s): rt and intensity differ in length" % (index, compound, sample)
    finite = np.isfinite(rt)
    rt = rt[finite]
    intensity = intensity[finite]
    if rt.size < MIN_RECORD_POINTS:
        return None, "record %d (%s / %s) has fewer than %d points" % (index, compound, sample, MIN_RECORD_POINTS)
    if np.any(np.diff(rt) < 0):
        order = np.argsort(rt, kind="stable")
        rt = rt[order]
        intensity = intensity[order]
    if not rt[-1] > rt[0]:
        return None, "record %d (%s / %s) has no RT span" % (index, compound, sample)

    ranges = []
    raw_ranges = raw.get("ranges") or []
    if not isinstance(raw_ranges, list):
        return None, "record %d (%s / %s): ranges is not a list" % (index, compound, sample)
    for item in raw_ranges:
        try:
            start, end = float(item[0]), float(item[1])
        except (TypeError, ValueError, IndexError, KeyError):
            return None, "record %d (%s / %s) has a malformed range" % (index, compound, sample)
        if math.isfinite(start) and math.isfinite(end) and end != start:
            ranges.append((min(start, end), max(start, end)))
    marked = len(raw_ranges) > 0
    return {"compound": compound, "sample": sample, "rt": rt, "intensity": intensity,
            "ranges": ranges, "marked": marked}, None


def compound_key(name):
    """Case-insensitive key like .NET OrdinalIgnoreCase (per-character simple upper case)."""
    out = []
    for ch in name:
        upper = ch.upper()
        out.append(upper if len(upper) == 1 else ch)
    return "".join(out)


def safe_name(name):
    """Same as the program's SafeNameFromCompound: every char that is not char.IsLetterOrDigit
    becomes '_'. IsLetterOrDigit means the Unicode categories L* and Nd of a UTF-16 unit, so a
    character outside the BMP (two UTF-16 units) becomes two underscores."""
    out = []
    for ch in name:
        if ord(ch) > 0xFFFF:
            out.append("__")
        elif unicodedata.category(ch) in ("Lu", "Ll", "Lt", "Lm", "Lo", "Nd"):
            out.append(ch)
        else:
            out.append("_")
    return "".join(out)


def group_by_compound(records):
    """[(display name, [records])] in first-appearance order; the first spelling is kept."""
    groups = {}
    order = []
    for record in records:
        key = compound_key(record["compound"])
        if key not in groups:
            groups[key] = (record["compound"], [])
            order.append(key)
        groups[key][1].append(record)
    return [groups[key] for key in order]


# --------------------------------------------------------------------------------------------
# Signal preparation (mirrors src/Window2.2.cs)
# --------------------------------------------------------------------------------------------

def calculate_percentile(sorted_values, fraction):
    """CalculatePercentile: linear interpolation between ranks of sorted values."""
    count = len(sorted_values)
    if count == 0:
        return 0.0
    if count == 1:
        return float(sorted_values[0])
    clamped = max(0.0, min(1.0, fraction))
    position = clamped * (count - 1)
    low = int(math.floor(position))
    high = min(count - 1, low + 1)
    weight = position - low
    return float(sorted_values[low]) * (1.0 - weight) + float(sorted_values[high]) * weight


def normalize_robust_p10_p99(signal):
    """NormalizeRobustP10P99: subtract P10 (clip at 0), divide by P99 of the result, cap at 4."""
    signal = np.asarray(signal, dtype=np.float32)
    if signal.size == 0:
        return signal.copy()
    values = signal.astype(np.float64)
    finite_mask = np.isfinite(values)
    if not finite_mask.any():
        return np.zeros_like(signal)
    baseline = calculate_percentile(np.sort(values[finite_mask]), 0.1)
    values = np.where(finite_mask, values, baseline)
    corrected = np.maximum(0.0, values - baseline)
    sorted_corrected = np.sort(corrected)
    high = calculate_percentile(sorted_corrected, 0.99)
    if high <= 1e-12:
        high = float(sorted_corrected[-1])
    if high <= 1e-12:
        return np.zeros_like(signal)
    return np.maximum(0.0, np.minimum(4.0, corrected / high)).astype(np.float32)


def resample_chromatogram(rt, intensity, target_len):
    """ResampleChromatogram: linear interpolation onto target_len evenly spaced RTs from the first
    to the last point. Returns (float32 signal before normalisation, float64 RT axis)."""
    count = rt.size
    x_min = float(rt[0])
    x_max = float(rt[-1])
    steps = np.arange(target_len, dtype=np.float64)
    if target_len == 1:
        x_axis = np.full(1, x_min)
    else:
        x_axis = x_min + (x_max - x_min) * steps / (target_len - 1)
    # The C# cursor stops at the last point whose successor is not left of x, capped at n - 2.
    src = np.searchsorted(rt, x_axis, side="left") - 1
    src = np.clip(src, 0, count - 2)
    x0 = rt[src]
    x1 = rt[src + 1]
    y0 = intensity[src]
    y1 = intensity[src + 1]
    dx = x1 - x0
    duplicate = np.abs(dx) < 1e-12
    with np.errstate(divide="ignore", invalid="ignore"):
        ratio = (x_axis - x0) / np.where(duplicate, 1.0, dx)
        interpolated = y0 + (y1 - y0) * ratio
    signal = np.where(duplicate, y0, interpolated).astype(np.float32)
    return signal, x_axis


def clip_and_merge_ranges(ranges, x_min, x_max):
    """Ranges clipped to the record's RT span; overlapping or touching ones merged."""
    clipped = []
    for start, end in sorted(ranges):
        lo, hi = max(start, x_min), min(end, x_max)
        if hi < lo:
            continue
        if clipped and lo <= clipped[-1][1]:
            clipped[-1] = (clipped[-1][0], max(clipped[-1][1], hi), clipped[-1][2] + [(start, end)])
        else:
            clipped.append((lo, hi, [(start, end)]))
    return [(lo, hi, min(o[0] for o in originals), max(o[1] for o in originals))
            for lo, hi, originals in clipped]


def make_label(x_axis, ranges):
    """1 on every grid point inside a range; a range narrower than the grid step marks its
    nearest point so it is never lost."""
    label = np.zeros(x_axis.size, dtype=np.float32)
    for lo, hi in ranges:
        inside = (x_axis >= lo) & (x_axis <= hi)
        if inside.any():
            label[inside] = 1.0
        else:
            label[int(np.argmin(np.abs(x_axis - 0.5 * (lo + hi))))] = 1.0
    return label


def width_in_points(width_minutes, span_minutes, target_len):
    """GetEffectivePeakWidthPoints: round(width * (L - 1) / span) + 1, clamped to 2..L."""
    points = int(math.floor(width_minutes * (target_len - 1) / span_minutes + 0.5)) + 1
    return max(2, min(target_len, points))


def prepare_compound(records, target_len):
    """Builds the normalised inputs, labels and per-record statistics for one compound."""
    prepared = []
    for record in records:
        rt = record["rt"]
        signal, x_axis = resample_chromatogram(rt, record["intensity"], target_len)
        signal = normalize_robust_p10_p99(signal)
        merged = clip_and_merge_ranges(record["ranges"], float(rt[0]), float(rt[-1]))
        if record["marked"] and not merged:
            # Marked, but no range lies inside this chromatogram: neither a clean positive nor
            # a trustworthy negative.
            prepared.append({"record": record, "skip": "its marked ranges are empty or lie outside its RT span"})
            continue
        label = make_label(x_axis, [(lo, hi) for lo, hi, _, _ in merged])
        span = float(rt[-1] - rt[0])
        widths_min = [orig_hi - orig_lo for _, _, orig_lo, orig_hi in merged]
        prepared.append({
            "record": record,
            "skip": None,
            "x": signal,
            "y": label,
            "positive": bool(merged),
            "peak_count": len(merged),
            "widths_minutes": widths_min,
            "widths_points": [width_in_points(w, span, target_len) for w in widths_min],
            "source_points": int(rt.size),
        })
    return prepared


# --------------------------------------------------------------------------------------------
# Split and augmentation
# --------------------------------------------------------------------------------------------

def split_train_validation(items, ratio, rng):
    """Stratified split: round(ratio * n) of the positives and of the negatives go to validation,
    always leaving at least one of each kind (when present) for training."""
    if ratio <= 0.0:
        return list(items), []
    train, validation = [], []
    for kind in (True, False):
        group = [item for item in items if item["positive"] == kind]
        if not group:
            continue
        count = int(math.floor(ratio * len(group) + 0.5))
        count = max(0, min(count, len(group) - 1))
        chosen = set(int(i) for i in rng.permutation(len(group))[:count])
        for index, item in enumerate(group):
            (validation if index in chosen else train).append(item)
    order = {id(item): index for index, item in enumerate(items)}
    train.sort(key=lambda item: order[id(item)])
    validation.sort(key=lambda item: order[id(item)])
    return train, validation


def shift_array(values, shift):
    """Moves values by shift points, repeating the edge value into the gap."""
    if shift == 0:
        return values.copy()
    out = np.empty_like(values)
    if shift > 0:
        out[shift:] = values[:-shift]
        out[:shift] = values[0]
    else:
        out[:shift] = values[-shift:]
        out[shift:] = values[-1]
    return out


def build_training_arrays(train_items, copies, rt_shift_percent, target_len, rng):
    """Originals plus `copies` augmented copies of every training waveform: a random RT shift of
    up to +-rt_shift_percent % of the length and a mild (0.9-1.1) intensity scale."""
    max_shift = int(math.floor(target_len * rt_shift_percent / 100.0 + 0.5))
    xs, ys = [], []
    for item in train_items:
        xs.append(item["x"])
        ys.append(item["y"])
        for _ in range(copies):
            shift = int(rng.integers(-max_shift, max_shift + 1)) if max_shift > 0 else 0
            scale = float(rng.uniform(0.9, 1.1))
            x = np.clip(shift_array(item["x"], shift) * scale, 0.0, 4.0).astype(np.float32)
            xs.append(x)
            ys.append(shift_array(item["y"], shift))
    return np.stack(xs)[:, None, :], np.stack(ys)[:, None, :]


# --------------------------------------------------------------------------------------------
# Model
# --------------------------------------------------------------------------------------------

class ConvBlock(nn.Sequential):
    def __init__(self, in_channels, out_channels, kernel_size=7):
        padding = kernel_size // 2
        super().__init__(
            nn.Conv1d(in_channels, out_channels, kernel_size, padding=padding, bias=False),
            nn.BatchNorm1d(out_channels),
            nn.ReLU(inplace=True),
            nn.Conv1d(out_channels, out_channels, kernel_size, padding=padding, bias=False),
            nn.BatchNorm1d(out_channels),
            nn.ReLU(inplace=True),
        )


class UNet1D(nn.Module):
    """Small 1-D U-Net: [N, 1, L] normalised signal -> [N, 1, L] peak logits. L is fixed: a
    constant relative-position channel (0..1 over the RT grid) is added inside the model, so the
    model can use where a peak elutes, and the input is padded on the right to a multiple of
    2**depth with the output cropped back to L."""

    def __init__(self, target_len, base_channels=8, depth=4, position_channel=True):
        super().__init__()
        self.target_len = target_len
        self.pad = (-target_len) % (2 ** depth)
        self.position_channel = position_channel
        if position_channel:
            # Relative position 0..1 along the RT grid, fed as a second channel.
            self.register_buffer("position", torch.linspace(0.0, 1.0, target_len).view(1, 1, target_len))
        channels = [base_channels * (2 ** level) for level in range(depth + 1)]
        self.encoders = nn.ModuleList()
        in_channels = 2 if position_channel else 1
        for level in range(depth):
            self.encoders.append(ConvBlock(in_channels, channels[level]))
            in_channels = channels[level]
        self.pool = nn.MaxPool1d(2)
        self.bottleneck = ConvBlock(channels[depth - 1], channels[depth])
        self.upsamplers = nn.ModuleList()
        self.decoders = nn.ModuleList()
        for level in reversed(range(depth)):
            self.upsamplers.append(nn.ConvTranspose1d(channels[level + 1], channels[level], 2, stride=2))
            self.decoders.append(ConvBlock(channels[level] * 2, channels[level]))
        self.head = nn.Conv1d(channels[0], 1, 1)

    def set_output_prior(self, positive_fraction):
        """Starts the output at the label prior instead of 0.5, so BCE does not spend the first
        epochs pulling every baseline point down."""
        fraction = min(0.5, max(1e-3, float(positive_fraction)))
        with torch.no_grad():
            self.head.bias.fill_(math.log(fraction / (1.0 - fraction)))

    def forward(self, x):
        if self.position_channel:
            x = torch.cat([x, self.position.expand(x.shape[0], 1, self.target_len)], dim=1)
        if self.pad:
            x = F.pad(x, (0, self.pad))
        skips = []
        for encoder in self.encoders:
            x = encoder(x)
            skips.append(x)
            x = self.pool(x)
        x = self.bottleneck(x)
        for upsample, decoder, skip in zip(self.upsamplers, self.decoders, reversed(skips)):
            x = decoder(torch.cat([upsample(x), skip], dim=1))
        x = self.head(x)
        if self.pad:
            x = x[:, :, :self.target_len]
        return x


class ProbabilityModel(nn.Module):
    """What gets exported: the U-Net followed by a sigmoid, so the output is already in [0, 1]."""

    def __init__(self, net):
        super().__init__()
        self.net = net

    def forward(self, x):
        return torch.sigmoid(self.net(x))


def soft_dice_loss(logits, target, smooth=1.0):
    prob = torch.sigmoid(logits)
    intersection = (prob * target).sum()
    return 1.0 - (2.0 * intersection + smooth) / (prob.sum() + target.sum() + smooth)


def compute_loss(logits, target):
    return F.binary_cross_entropy_with_logits(logits, target) + DICE_WEIGHT * soft_dice_loss(logits, target)


def set_seed(seed):
    np.random.seed(seed)
    torch.manual_seed(seed)


# --------------------------------------------------------------------------------------------
# Training and validation
# --------------------------------------------------------------------------------------------

def progress_interval(epochs):
    return max(1, int(math.ceil(epochs / 20.0)))


def train_model(name, x_train, y_train, x_val, y_val, args, seed):
    """Adam (+ StepLR) on BCE + dice. Returns (model, final mean train loss of the last epoch)."""
    set_seed(seed)
    model = UNet1D(args.target_len)
    model.set_output_prior(float(y_train.mean()))
    optimizer = torch.optim.Adam(model.parameters(), lr=args.learning_rate)
    scheduler = (torch.optim.lr_scheduler.StepLR(optimizer, step_size=args.step_size, gamma=args.gamma)
                 if args.use_step_lr else None)
    generator = torch.Generator().manual_seed(seed)
    inputs = torch.from_numpy(x_train)
    targets = torch.from_numpy(y_train)
    count = inputs.shape[0]
    interval = progress_interval(args.epochs)
    final_loss = float("nan")
    for epoch in range(1, args.epochs + 1):
        model.train()
        order = torch.randperm(count, generator=generator)
        total = 0.0
        for begin in range(0, count, args.batch_size):
            batch = order[begin:begin + args.batch_size]
            optimizer.zero_grad()
            loss = compute_loss(model(inputs[batch]), targets[batch])
            loss.backward()
            optimizer.step()
            total += float(loss.item()) * int(batch.numel())
        final_loss = total / count
        learning_rate = optimizer.param_groups[0]["lr"]
        if scheduler is not None:
            scheduler.step()
        if not math.isfinite(final_loss):
            log("[%s] epoch %d/%d loss=%s - training diverged" % (name, epoch, args.epochs, format_number(final_loss)))
            break
        if epoch == 1 or epoch % interval == 0 or epoch == args.epochs:
            line = "[%s] epoch %d/%d loss=%.6f lr=%s" % (name, epoch, args.epochs, final_loss, format_number(learning_rate))
            if x_val is not None and len(x_val) > 0:
                line += " val_loss=%.6f" % validation_loss(model, x_val, y_val)
            log(line)
    model.eval()
    return model, final_loss


def predict_probabilities(model, x):
    model.eval()
    with torch.no_grad():
        return torch.sigmoid(model(torch.from_numpy(x))).numpy()[:, 0, :]


def validation_loss(model, x_val, y_val):
    model.eval()
    with torch.no_grad():
        return float(compute_loss(model(torch.from_numpy(x_val)), torch.from_numpy(y_val)).item())


def threshold_segments(prob, threshold):
    """Runs at or above threshold, at least max(2, L / 2048) points long, as FindScoredThresholdSegments."""
    min_points = max(2, prob.size // 2048)
    segments = []
    above = prob >= threshold
    index = 0
    while index < prob.size:
        if not above[index]:
            index += 1
            continue
        start = index
        while index < prob.size and above[index]:
            index += 1
        if index - start >= min_points:
            segments.append((start, index - 1))
    return segments


def label_segments(label):
    segments = []
    index = 0
    while index < label.size:
        if label[index] < 0.5:
            index += 1
            continue
        start = index
        while index < label.size and label[index] >= 0.5:
            index += 1
        segments.append((start, index - 1))
    return segments


def ratio_or_nan(numerator, denominator):
    return float(numerator) / float(denominator) if denominator > 0 else float("nan")


def evaluate_validation(model, val_items, threshold=VALIDATION_THRESHOLD):
    """Point-wise dice/IoU/precision/recall pooled over the validation records at the threshold;
    positive_hit_rate = share of positive records whose every marked range overlaps a predicted
    segment; negative_clean_rate = share of negative records with no predicted segment.
    Undefined values are NaN."""
    metrics = {key: float("nan") for key in (
        "dice", "iou", "precision", "recall", "positive_hit_rate", "negative_clean_rate")}
    if not val_items:
        return metrics
    x = np.stack([item["x"] for item in val_items])[:, None, :]
    probs = predict_probabilities(model, x)
    tp = fp = fn = 0
    hits = positives = clean = negatives = 0
    for item, prob in zip(val_items, probs):
        truth = item["y"] >= 0.5
        predicted = prob >= threshold
        tp += int(np.count_nonzero(predicted & truth))
        fp += int(np.count_nonzero(predicted & ~truth))
        fn += int(np.count_nonzero(~predicted & truth))
        segments = threshold_segments(prob, threshold)
        if item["positive"]:
            positives += 1
            marked = label_segments(item["y"])
            if all(any(s <= m_end and m_start <= e for s, e in segments) for m_start, m_end in marked):
                hits += 1
        else:
            negatives += 1
            if not segments:
                clean += 1
    metrics["dice"] = ratio_or_nan(2 * tp, 2 * tp + fp + fn)
    metrics["iou"] = ratio_or_nan(tp, tp + fp + fn)
    metrics["precision"] = ratio_or_nan(tp, tp + fp)
    metrics["recall"] = ratio_or_nan(tp, tp + fn)
    metrics["positive_hit_rate"] = ratio_or_nan(hits, positives)
    metrics["negative_clean_rate"] = ratio_or_nan(clean, negatives)
    return metrics


# --------------------------------------------------------------------------------------------
# Metadata and export
# --------------------------------------------------------------------------------------------

def count_mode(values):
    """Most frequent value; the smallest one on ties."""
    counts = {}
    for value in values:
        counts[value] = counts.get(value, 0) + 1
    return min(counts, key=lambda value: (-counts[value], value))


def build_metadata(name, items, train_items, val_items, final_loss, metrics, args):
    positives = [item for item in items if item["positive"]]
    peak_counts = [item["peak_count"] for item in positives]
    widths_points = [w for item in positives for w in item["widths_points"]]
    widths_minutes = [w for item in positives for w in item["widths_minutes"]]
    source_points = np.array([item["source_points"] for item in items], dtype=np.float64)
    return {
        "target_len": str(args.target_len),
        # 0 keeps AI Pick on the confidence selection (see the module docstring).
        "len_ref": "0",
        "len_p95": "0",
        # The most peaks marked in one chromatogram: the confidence threshold drops candidates
        # that are not there, so asking for the maximum loses nothing.
        "peak_count": str(max(peak_counts)),
        "train_peak_count_mode": str(count_mode(peak_counts)),
        "train_peak_count_min": str(min(peak_counts)),
        "train_peak_count_max": str(max(peak_counts)),
        # Resampled points (the target_len grid), as GetEffectivePeakWidthPoints counts them.
        "peak_width_points_median": str(int(math.floor(float(np.median(widths_points)) + 0.5))),
        "peak_width_minutes_median": format_number(float(np.median(widths_minutes))),
        "input_normalization": INPUT_NORMALIZATION,
        "postprocess_version": str(POSTPROCESS_VERSION),
        "version": MODEL_VERSION,
        "final_loss": format_number(final_loss),
        "validation_dice": format_number(metrics["dice"]),
        "validation_iou": format_number(metrics["iou"]),
        "validation_precision": format_number(metrics["precision"]),
        "validation_recall": format_number(metrics["recall"]),
        "validation_positive_hit_rate": format_number(metrics["positive_hit_rate"]),
        "validation_negative_clean_rate": format_number(metrics["negative_clean_rate"]),
        "validation_threshold": format_number(VALIDATION_THRESHOLD),
        "train_records": str(len(train_items)),
        "positive_records": str(len(positives)),
        "negative_records": str(len(items) - len(positives)),
        "validation_records": str(len(val_items)),
        "source_points_median": str(int(math.floor(float(np.median(source_points)) + 0.5))),
        "source_points_p95": str(int(math.floor(calculate_percentile(np.sort(source_points), 0.95) + 0.5))),
        "train_epochs": str(args.epochs),
        "train_seed": str(args.seed),
        "compound_name": name,
    }


def export_onnx(model, target_len, path, metadata):
    """torch.onnx.export (TorchScript exporter, static [1, 1, L] input "input", output "output")
    plus metadata_props, written to a temporary file and then moved over `path`."""
    wrapper = ProbabilityModel(model).eval()
    dummy = torch.zeros(1, 1, target_len, dtype=torch.float32)
    kwargs = {
        "input_names": ["input"],
        "output_names": ["output"],
        "opset_version": ONNX_OPSET,
        "do_constant_folding": True,
    }
    if "dynamo" in inspect.signature(torch.onnx.export).parameters:
        kwargs["dynamo"] = False  # newer PyTorch defaults to the dynamo exporter
    buffer = io.BytesIO()
    with torch.no_grad(), warnings.catch_warnings():
        # The exporter's shape-inference and constant-folding notes are not errors; keep them
        # out of stderr, which the program shows when training fails.
        warnings.simplefilter("ignore")
        torch.onnx.export(wrapper, dummy, buffer, **kwargs)
    proto = onnx.load_model_from_string(buffer.getvalue())
    del proto.metadata_props[:]
    onnx_helper.set_model_props(proto, metadata)
    onnx.checker.check_model(proto)
    temp_path = path + ".tmp"
    try:
        with open(temp_path, "wb") as handle:
            handle.write(proto.SerializeToString())
        os.replace(temp_path, path)
    finally:
        if os.path.exists(temp_path):
            os.remove(temp_path)


# --------------------------------------------------------------------------------------------
# Per compound
# --------------------------------------------------------------------------------------------

def train_compound(index, total, name, records, args, used_names):
    """Returns "saved", "rejected" or "skipped"; raises on a training or export failure."""
    started = time.time()
    log("Compound %d/%d: %s (records=%d)" % (index, total, name, len(records)))
    if not any(record["marked"] for record in records):
        log("Skipped %s: no record has a marked peak range" % name)
        return "skipped"

    items = []
    for item in prepare_compound(records, args.target_len):
        if item["skip"]:
            log("[%s] record %s left out: %s" % (name, item["record"]["sample"], item["skip"]))
        else:
            items.append(item)
    if not any(item["positive"] for item in items):
        log("Skipped %s: no usable record with a peak range inside its RT span" % name)
        return "skipped"

    rng = np.random.default_rng(args.seed)
    train_items, val_items = split_train_validation(items, args.validation_ratio, rng)
    x_train, y_train = build_training_arrays(
        train_items, args.augmentation_copies, args.rt_shift_percent, args.target_len, rng)
    x_val = np.stack([item["x"] for item in val_items])[:, None, :] if val_items else None
    y_val = np.stack([item["y"] for item in val_items])[:, None, :] if val_items else None
    positives = sum(1 for item in items if item["positive"])
    log("[%s] positive=%d negative=%d train=%d validation=%d training_waveforms=%d" % (
        name, positives, len(items) - positives, len(train_items), len(val_items), x_train.shape[0]))

    model, final_loss = train_model(name, x_train, y_train, x_val, y_val, args, args.seed)
    metrics = evaluate_validation(model, val_items)
    if val_items:
        log("[%s] validation dice=%s iou=%s precision=%s recall=%s positive_hit_rate=%s negative_clean_rate=%s" % (
            name, format_number(metrics["dice"]), format_number(metrics["iou"]),
            format_number(metrics["precision"]), format_number(metrics["recall"]),
            format_number(metrics["positive_hit_rate"]), format_number(metrics["negative_clean_rate"])))

    if not math.isfinite(final_loss):
        log("Rejected %s: final_loss=%s is not finite (model not saved)" % (name, format_number(final_loss)))
        return "rejected"
    if args.reject_by_loss and final_loss > args.max_final_loss:
        log("Rejected %s: final_loss=%s > max_final_loss=%s (model not saved)" % (
            name, format_number(final_loss), format_number(args.max_final_loss)))
        return "rejected"

    file_stem = safe_name(name)
    if not file_stem.strip():
        file_stem = "compound_%d" % index
    if compound_key(file_stem) in used_names:
        log_error("WARNING: %s maps to the same file name as another compound; it overwrites that model" % name)
    used_names.add(compound_key(file_stem))
    path = os.path.join(args.output_dir, "unet1d_" + file_stem + ".onnx")
    metadata = build_metadata(name, items, train_items, val_items, final_loss, metrics, args)
    export_onnx(model, args.target_len, path, metadata)
    log("Saved %s: %s (final_loss=%s, %.1f s)" % (name, path, format_number(final_loss), time.time() - started))
    return "saved"


def main(argv=None):
    configure_streams()
    args = parse_args(argv)
    try:
        raw_records = read_records(args.input)
        os.makedirs(args.output_dir, exist_ok=True)
    except (InputError, OSError) as error:
        log_error("ERROR: %s" % error)
        return EXIT_INPUT_ERROR

    records = []
    for index, raw in enumerate(raw_records):
        record, reason = parse_record(raw, index)
        if record is None:
            log("Record left out: %s" % reason)
        else:
            records.append(record)

    torch.use_deterministic_algorithms(True)
    groups = group_by_compound(records)
    log("AI training: %d records, %d compounds, target_len=%d, epochs=%d" % (
        len(records), len(groups), args.target_len, args.epochs))

    counts = {"saved": 0, "rejected": 0, "skipped": 0}
    failures = 0
    used_names = set()
    for index, (name, group) in enumerate(groups, start=1):
        try:
            counts[train_compound(index, len(groups), name, group, args, used_names)] += 1
        except Exception as error:  # one compound's failure must not stop the others
            failures += 1
            log("Failed %s: %s" % (name, error))
            log_error("ERROR: training %s failed: %s" % (name, error))
            log_error(traceback.format_exc())
    log("RESULT saved=%d rejected=%d skipped=%d" % (counts["saved"], counts["rejected"], counts["skipped"]))
    return EXIT_TRAINING_ERROR if failures else 0


if __name__ == "__main__":
    sys.exit(main())
