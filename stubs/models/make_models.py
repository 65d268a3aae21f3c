"""Stand-in for the model weights and the camera: writes two small synthetic ONNX models with the
inputs and outputs that BlinkDetection reads, and sample camera frames of a drawn face.

The real weights cannot be had here. The models read a drawn scene (black background, white face
ellipse, pure blue eyes) and nothing else; see ../shared/DESIGN.md, "Synthetic models and frames".
Run from the repository root with Debian's python3-onnx, python3-numpy and python3-pil:
    /usr/bin/python3 stubs/models/make_models.py
"""
import math
import os

import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper
from PIL import Image, ImageDraw

ROOT = os.path.dirname(os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
MODELS = os.path.join(ROOT, "002_BlinkEaseDetection", "Models")
CAMERA = os.path.join(ROOT, "stubs", "camera", "Sample Camera")

LEFT_EYE = [263, 387, 385, 362, 380, 373]
RIGHT_EYE = [33, 160, 158, 133, 153, 144]


def const(name, values, dtype=np.int64):
    return numpy_helper.from_array(np.array(values, dtype=dtype), name)


def save(graph, path):
    model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 17)])
    model.ir_version = 8
    onnx.checker.check_model(model)
    onnx.save(model, path)


def face_detection_model(path):
    nodes = [
        # Planar B, G, R input: channel 2 is red.
        helper.make_node("Slice", ["input", "c2", "c3", "axis1"], ["red"]),
        helper.make_node("AveragePool", ["red"], ["pooled"], kernel_shape=[32, 32], strides=[32, 32]),
        helper.make_node("Mul", ["pooled", "inv255"], ["scaled"]),
        helper.make_node("Reshape", ["scaled", "shape_32"], ["cls_32"]),
        helper.make_node("Identity", ["cls_32"], ["obj_32"]),
        helper.make_node("Expand", ["box", "box_shape_32"], ["bbox_32"]),
    ]
    outputs = [
        helper.make_tensor_value_info("cls_32", TensorProto.FLOAT, [1, 400, 1]),
        helper.make_tensor_value_info("obj_32", TensorProto.FLOAT, [1, 400, 1]),
        helper.make_tensor_value_info("bbox_32", TensorProto.FLOAT, [1, 400, 4]),
    ]
    initializers = [
        const("c2", [2]), const("c3", [3]), const("axis1", [1]),
        const("inv255", [1.0 / 255.0], np.float32),
        const("shape_32", [1, 400, 1]),
        const("box", [[[0.5, 0.5, math.log(15), math.log(15)]]], np.float32),
        const("box_shape_32", [1, 400, 4]),
    ]
    for stride, cells in ((8, 6400), (16, 1600)):
        for name, width in (("cls", 1), ("obj", 1), ("bbox", 4)):
            shape_name = f"{name}_shape_{stride}"
            initializers.append(const(shape_name, [1, cells, width]))
            nodes.append(helper.make_node("ConstantOfShape", [shape_name], [f"{name}_{stride}"],
                                          value=helper.make_tensor("zero", TensorProto.FLOAT, [1], [0.0])))
            outputs.append(helper.make_tensor_value_info(f"{name}_{stride}", TensorProto.FLOAT, [1, cells, width]))
    graph = helper.make_graph(nodes, "face_detection", [
        helper.make_tensor_value_info("input", TensorProto.FLOAT, [1, 3, 640, 640])], outputs, initializers)
    save(graph, path)


def landmarks_model(path):
    weights = np.zeros((478, 3), np.float32)
    bias = np.zeros((478, 3), np.float32)
    for eye in (LEFT_EYE, RIGHT_EYE):
        p1, p2, p3, p4, p5, p6 = eye
        bias[p4, 0] = 1.0
        bias[p2, 0] = bias[p6, 0] = 1.0 / 3.0
        bias[p3, 0] = bias[p5, 0] = 2.0 / 3.0
        weights[p2, 1] = weights[p3, 1] = 18.0
        weights[p5, 1] = weights[p6, 1] = -18.0
    nodes = [
        # Interleaved R, G, B input: channel 0 is red, 2 is blue.
        helper.make_node("Slice", ["input", "c0", "c1", "axis3"], ["red"]),
        helper.make_node("Slice", ["input", "c2", "c3", "axis3"], ["blue"]),
        helper.make_node("Sub", ["blue", "red"], ["blue_minus_red"]),
        helper.make_node("Relu", ["blue_minus_red"], ["blueness"]),
        helper.make_node("ReduceMean", ["blueness"], ["s"], axes=[1, 2, 3], keepdims=1),
        helper.make_node("Mul", ["s", "weights"], ["weighted"]),
        helper.make_node("Add", ["weighted", "bias"], ["Identity"]),
        helper.make_node("ReduceMean", ["red"], ["mean_red"], axes=[1, 2, 3], keepdims=1),
        helper.make_node("Mul", ["mean_red", "forty"], ["scaled_red"]),
        helper.make_node("Add", ["scaled_red", "thirty_six"], ["Identity_1"]),
    ]
    initializers = [
        const("c0", [0]), const("c1", [1]), const("c2", [2]), const("c3", [3]), const("axis3", [3]),
        numpy_helper.from_array(weights.reshape(1, 1, 1, 1434), "weights"),
        numpy_helper.from_array(bias.reshape(1, 1, 1, 1434), "bias"),
        const("forty", [40.0], np.float32), const("thirty_six", [36.0], np.float32),
    ]
    graph = helper.make_graph(nodes, "face_landmarks", [
        helper.make_tensor_value_info("input", TensorProto.FLOAT, ["N", 256, 256, 3])], [
        helper.make_tensor_value_info("Identity", TensorProto.FLOAT, ["N", 1, 1, 1434]),
        helper.make_tensor_value_info("Identity_1", TensorProto.FLOAT, ["N", 1, 1, 1]),
    ], initializers)
    save(graph, path)


def draw_face(eyes_open, centre=(320, 320)):
    image = Image.new("RGB", (640, 640), (0, 0, 0))
    draw = ImageDraw.Draw(image)
    cx, cy = centre
    draw.ellipse([cx - 100, cy - 130, cx + 100, cy + 130], fill=(255, 255, 255))
    for ex in (cx - 45, cx + 45):
        ey = cy - 30
        if eyes_open:
            draw.ellipse([ex - 18, ey - 11, ex + 18, ey + 11], fill=(0, 0, 255))
        else:
            draw.rectangle([ex - 18, ey - 1, ex + 17, ey + 1], fill=(0, 0, 255))
    return image


def main():
    os.makedirs(MODELS, exist_ok=True)
    os.makedirs(CAMERA, exist_ok=True)
    face_detection_model(os.path.join(MODELS, "face_detection_yunet_2023mar.onnx"))
    landmarks_model(os.path.join(MODELS, "face_landmarks_detector.onnx"))
    # Two seconds at 30 frames a second; the eyes are closed in frames 30 to 32.
    for index in range(60):
        draw_face(not 30 <= index <= 32).save(os.path.join(CAMERA, f"frame_{index:03d}.png"))


if __name__ == "__main__":
    main()
