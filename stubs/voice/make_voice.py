#!/usr/bin/python3
# Stands in for a Piper voice (a trained .onnx and its .onnx.json) for 003_BingBongVoice: writes a tiny
# model with Piper's inputs and output as PiperVoice.cs feeds and reads them, whose audio is a tone per
# phoneme id (silent for pad/start/end), each lasting 800 samples times the length scale.
# Usage: make_voice.py <folder>  (run by the build of 003_BingBongVoice with Debian's python3-onnx)
import json, os, sys
from onnx import TensorProto, checker, helper, save

folder = sys.argv[1]
os.makedirs(folder, exist_ok=True)
name = os.path.join(folder, "en_US-tiny-x_low.onnx")

def const(n, dtype, values, dims=()):
    return helper.make_node("Constant", [], [n], value=helper.make_tensor(n, dtype, dims, values))

nodes = [
    const("zero", TensorProto.INT64, [0]), const("one", TensorProto.INT64, [1]), const("axis0", TensorProto.INT64, [0], [1]),
    const("axes01", TensorProto.INT64, [0, 1], [2]), const("per_id", TensorProto.FLOAT, [800.0]),
    const("hz", TensorProto.FLOAT, [7.0]), const("base", TensorProto.FLOAT, [100.0]), const("two", TensorProto.INT64, [2]),
    const("step", TensorProto.FLOAT, [2 * 3.141592653589793 / 16000]), const("half", TensorProto.FLOAT, [0.5]),
    helper.make_node("Squeeze", ["input", "axis0"], ["ids"]),
    helper.make_node("Squeeze", ["input_lengths", "axis0"], ["count"]),
    helper.make_node("Gather", ["scales", "one"], ["length_scale"]),
    helper.make_node("Mul", ["length_scale", "per_id"], ["span_f"]),
    helper.make_node("Floor", ["span_f"], ["span_floor"]),
    helper.make_node("Cast", ["span_floor"], ["span"], to=TensorProto.INT64),
    helper.make_node("Mul", ["count", "span"], ["total"]),
    helper.make_node("Range", ["zero", "total", "one"], ["n"]),
    helper.make_node("Div", ["n", "span"], ["which"]),
    helper.make_node("Gather", ["ids", "which"], ["id"]),
    helper.make_node("Cast", ["id"], ["id_f"], to=TensorProto.FLOAT),
    helper.make_node("Mul", ["id_f", "hz"], ["id_hz"]),
    helper.make_node("Add", ["id_hz", "base"], ["freq"]),
    helper.make_node("Cast", ["n"], ["n_f"], to=TensorProto.FLOAT),
    helper.make_node("Mul", ["n_f", "step"], ["t"]),
    helper.make_node("Mul", ["t", "freq"], ["phase"]),
    helper.make_node("Sin", ["phase"], ["wave"]),
    helper.make_node("Greater", ["id", "two"], ["voiced"]),
    helper.make_node("Cast", ["voiced"], ["voiced_f"], to=TensorProto.FLOAT),
    helper.make_node("Mul", ["voiced_f", "half"], ["amp"]),
    helper.make_node("Mul", ["wave", "amp"], ["audio"]),
    helper.make_node("Unsqueeze", ["audio", "axes01"], ["output"]),
]
graph = helper.make_graph(nodes, "tiny_piper", [
    helper.make_tensor_value_info("input", TensorProto.INT64, [1, "phonemes"]),
    helper.make_tensor_value_info("input_lengths", TensorProto.INT64, [1]),
    helper.make_tensor_value_info("scales", TensorProto.FLOAT, [3]),
], [helper.make_tensor_value_info("output", TensorProto.FLOAT, [1, 1, "time"])])
model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], producer_name="make_voice.py")
model.ir_version = 8
checker.check_model(model)
save(model, name)

# pad, start, end, punctuation, then the letters and IPA signs espeak-ng writes; no " " key (see README)
symbols = list("_^$!'(),-.:;?") + [chr(c) for c in list(range(0x61, 0x7B)) + list(range(0xE0, 0x100)) + list(range(0x250, 0x370))] + list("ŋœβθχᵻ")
config = {
    "dataset": "tiny", "audio": {"sample_rate": 16000, "quality": "x_low"}, "espeak": {"voice": "en-us"},
    "language": {"code": "en_US"}, "inference": {"noise_scale": 0.667, "length_scale": 1, "noise_w": 0.8},
    "phoneme_type": "espeak", "phoneme_id_map": {s: [i] for i, s in enumerate(symbols)},
    "num_symbols": len(symbols), "num_speakers": 1, "speaker_id_map": {},
}
with open(name + ".json", "w", encoding="utf-8") as out:
    json.dump(config, out, ensure_ascii=False, indent=1)
