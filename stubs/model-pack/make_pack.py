#!/usr/bin/python3
"""Stand-in, not the real models: writes a plain stand-in model pack where the program's installer puts
its downloads, so image analysis, upscale and the CLIP keyword step run without the maker's model host.

    /usr/bin/python3 stubs/model-pack/make_pack.py PROGRAM_FOLDER [--data USER_DATA_FOLDER]

PROGRAM_FOLDER is the folder of SytaRio.Avalonia.dll (e.g. SytaRio.Avalonia/bin/Debug/net10.0);
USER_DATA_FOLDER is the program's user data folder (--profile DIR, else ~/.local/share/SytaRio).
Every model is a tiny ONNX graph with the inputs and outputs its reader expects, computing from its input;
none is trained. Needs Debian's python3-onnx and numpy.
"""
import datetime, hashlib, json, os, platform, shutil, sys
import numpy as np
import onnx
from onnx import TensorProto as T, helper as h, numpy_helper as nh

STAND_IN = 'SytaRio stand-in model (stubs/model-pack/make_pack.py), not the real one'
HOST = 'https://models.example/f/'  # the file ids of AiAssetCatalog (SytaRio.Services/src/AIModelService.cs)
ASSETS = {
    'yolov10n.onnx': 'fd3aff29-7a73-4e91-8f67-265973e6c6cf',
    'u2netp.onnx': 'f47b1804-8c7f-4771-b3fb-588a7d03f14c',
    'face_parsing_bisenet.onnx': '4af5051c-88a1-491a-a00a-8a502d8d587e',
    'face_detection_yunet_2023mar.onnx': 'cb83b6df-47ab-4b9c-b98c-00ff4bb4289a',
    'clip-ViT-B-32-vision.onnx': 'f09e0597-4551-4079-95e2-3874edc1e51c',
    'clip-ViT-B-32-text.onnx': '7561adb9-c90b-4c87-a631-6d184357a5ce',
    'tokenizer/vocab.json': 'c2e71ff5-4af5-49ec-9cf7-060665e0e7e9',
    'tokenizer/merges.txt': '8d0b46a5-edd7-422d-8906-96667a498fef',
    'real_esrgan_x4plus.onnx': '35c0540b-e9b6-401f-8047-bb2245584b3a',
    'real_esrgan_x4plus.data': 'b73806c2-dbd4-46db-bd25-c086a4fcf4f7',
    'real_esrgan_x4plus.metadata.json': '61e9c486-28d7-4680-98af-cf9bd02453fb',
}
rng = np.random.default_rng(24)
n = 0


def c(value):
    """An initializer with a fresh name: integer arrays keep int64, the rest is float32."""
    global n
    n += 1
    value = np.asarray(value)
    return nh.from_array(value.astype(np.int64 if value.dtype.kind == 'i' else np.float32), f'c{n}')


class G:
    """Collects nodes and initializers; op() returns the name of the node's output."""
    def __init__(self):
        self.nodes, self.inits = [], []

    def op(self, kind, *inputs, **attrs):
        names = []
        for i in inputs:
            if isinstance(i, str):
                names.append(i)
            else:
                self.inits.append(c(i))
                names.append(self.inits[-1].name)
        out = attrs.pop('out', f'{kind.lower()}{len(self.nodes)}')
        self.nodes.append(h.make_node(kind, names, [out], **attrs))
        return out

    def save(self, path, inputs, outputs, opset=13, external=None):
        graph = h.make_graph(self.nodes, 'stand_in', inputs, outputs, self.inits)
        model = h.make_model(graph, producer_name='SytaRio stand-in', doc_string=STAND_IN,
                             opset_imports=[h.make_opsetid('', opset)])
        model.ir_version = 7
        onnx.checker.check_model(model)
        if external:
            onnx.save_model(model, path, save_as_external_data=True, location=external, size_threshold=64)
        else:
            onnx.save(model, path)


def image_input(name, size):
    return h.make_tensor_value_info(name, T.FLOAT, [1, 3, size, size])


def unnormalize(g, x, mean, std):
    """ImageNet-normalised RGB back to 0..1."""
    return g.op('Add', g.op('Mul', x, np.reshape(std, [1, 3, 1, 1])), np.reshape(mean, [1, 3, 1, 1]))


def contrast_map(g, rgb, keep=None):
    """Each pixel's colour distance from the picture's mean colour (over `keep` pixels when given)."""
    if keep is None:
        mean = g.op('ReduceMean', rgb, axes=[2, 3])
    else:
        mean = g.op('Div', g.op('ReduceSum', g.op('Mul', rgb, keep), np.array([2, 3], np.int64)),
                    g.op('ReduceSum', keep, np.array([2, 3], np.int64)))
    d = g.op('Sub', rgb, mean)
    dist = g.op('Sqrt', g.op('ReduceSum', g.op('Mul', d, d), np.array([1], np.int64)))
    return dist if keep is None else g.op('Mul', dist, keep)


def yolo(path):
    """YOLOv10 end-to-end shape: [1,3,640,640] RGB 0..1 (letterboxed with grey 114) -> [1,1,6]
    x1,y1,x2,y2,score,class: one box around the 16 px cells near the strongest (8 cells at most away) whose
    colour contrast reaches half of it; score from that contrast; class person when some of those cells are
    skin-coloured, else car."""
    g = G()
    grey = g.op('ReduceSum', g.op('Abs', g.op('Sub', 'images', 114 / 255)), np.array([1], np.int64))
    keep = g.op('Cast', g.op('Greater', grey, 1e-3), to=T.FLOAT)  # 0 on the letterbox padding
    cells = g.op('AveragePool', contrast_map(g, 'images', keep), kernel_shape=[16, 16], strides=[16, 16])
    top = g.op('ReduceMax', cells, keepdims=0, axes=[1, 2, 3])
    idx = np.arange(40, dtype=np.float32)
    peak = g.op('ArgMax', g.op('Reshape', cells, np.array([1, 1600], np.int64)), axis=1, keepdims=0)
    near = lambda at: g.op('Cast', g.op('LessOrEqual', g.op('Abs', g.op('Sub', idx, g.op('Cast', at, to=T.FLOAT))),
                                        8.0), to=T.FLOAT)
    rows = g.op('Reshape', near(g.op('Div', peak, np.array(40))), np.array([1, 1, 40, 1], np.int64))
    cols = g.op('Reshape', near(g.op('Mod', peak, np.array(40))), np.array([1, 1, 1, 40], np.int64))
    hit = g.op('Cast', g.op('GreaterOrEqual', cells, g.op('Mul', top, 0.5)), to=T.FLOAT)
    hit = g.op('Mul', g.op('Mul', hit, rows), cols)

    def span(axis):  # first and one-past-last hit cell along an axis, in pixels
        any_hit = g.op('ReduceMax', hit, axes=[1, axis], keepdims=0)  # [1,40]
        first = g.op('ReduceMin', g.op('Add', g.op('Mul', any_hit, idx),
                                       g.op('Mul', g.op('Sub', 1.0, any_hit), 1000.0)), axes=[1], keepdims=0)
        last = g.op('ReduceMax', g.op('Mul', any_hit, idx + 1), axes=[1], keepdims=0)
        return g.op('Mul', first, 16.0), g.op('Mul', last, 16.0)

    x1, x2 = span(2)
    y1, y2 = span(3)
    score = g.op('Clip', g.op('Mul', top, 2.0), 0.0, 0.95)
    skin_cells = g.op('AveragePool', skin(g, 'images', 1.0), kernel_shape=[16, 16], strides=[16, 16])
    skin_hits = g.op('Mul', g.op('Cast', g.op('Greater', skin_cells, 0.01), to=T.FLOAT), hit)
    person = g.op('Greater', g.op('ReduceMax', skin_hits, axes=[1, 2, 3], keepdims=0), 0.5)
    cls = g.op('Where', person, 0.0, 2.0)
    values = [g.op('Reshape', v, np.array([1, 1, 1], np.int64)) for v in (x1, y1, x2, y2, score, cls)]
    row = g.op('Concat', *values, axis=2, out='output0')
    g.save(path, [image_input('images', 640)], [h.make_tensor_value_info(row, T.FLOAT, [1, 1, 6])])


def u2net(path):
    """Saliency: [1,3,320,320] ImageNet-normalised RGB -> [1,1,320,320] colour contrast, smoothed."""
    g = G()
    rgb = unnormalize(g, 'input.1', [0.485, 0.456, 0.406], [0.229, 0.224, 0.225])
    g.op('AveragePool', contrast_map(g, rgb), kernel_shape=[9, 9], pads=[4, 4, 4, 4], count_include_pad=0, out='d0')
    g.save(path, [image_input('input.1', 320)], [h.make_tensor_value_info('d0', T.FLOAT, [1, 1, 320, 320])])


def skin(g, x, scale, bgr=False):
    """How far inside the skin box of YCrCb (Cr 138..170, Cb 80..125) each pixel lies, in 0..1 units:
    the least of the four margins, negative outside; x is RGB (or BGR) in 0..1/scale."""
    cr, cb = np.array([0.5, -0.4187, -0.0813]), np.array([-0.1687, -0.3313, 0.5])
    w = np.stack([cr, -cr, cb, -cb])[:, ::-1 if bgr else 1] * scale
    b = np.array([-10, 42, 48, -3]) / 255
    conv = lambda inp, w_, b_: g.op('Conv', inp, w_.reshape(len(w_), -1, 1, 1), b_)
    # min(a, b) = a - relu(a - b), for a and b as convolutions of the input
    least = lambda inp, w_, b_, d_w, d_b: g.op('Sub', conv(inp, w_, b_), g.op('Relu', conv(inp, d_w, d_b)))
    pair = least(x, w[[0, 2]], b[[0, 2]], w[[0, 2]] - w[[1, 3]], b[[0, 2]] - b[[1, 3]])
    return least(pair, np.array([[1.0, 0]]), np.zeros(1), np.array([[1.0, -1]]), np.zeros(1))


def bisenet(path):
    """Face parsing: [1,3,512,512] ImageNet-normalised RGB -> [1,19,128,128] class scores: skin (1) where
    the colour is skin-like, hair (17) where dark, background (0) elsewhere; the other classes never win."""
    g = G()
    rgb = g.op('AveragePool', unnormalize(g, 'input', [0.485, 0.456, 0.406], [0.229, 0.224, 0.225]),
               kernel_shape=[4, 4], strides=[4, 4])
    luma = g.op('Conv', rgb, np.array([0.299, 0.587, 0.114]).reshape(1, 3, 1, 1))
    w = np.zeros((19, 2, 1, 1)); b = np.full(19, -10.0); b[0] = 0
    w[1, 0], b[1] = 100, 0
    w[17, 1], b[17] = -10, 2.5
    g.op('Conv', g.op('Concat', skin(g, rgb, 1.0), luma, axis=1), w, b, out='out')
    g.save(path, [image_input('input', 512)], [h.make_tensor_value_info('out', T.FLOAT, [1, 19, 128, 128])])


def yunet(path):
    """YuNet as OpenCV's FaceDetectorYN reads it (opset 11, ops its importer knows): input BGR 0..255
    [1,3,H,W] padded to 32; per stride s in 8/16/32 the outputs cls_s, obj_s [1,N,1], bbox_s [1,N,4],
    kps_s [1,N,10] for the N cells of the grid. A cell scores by how skin-like the colour around it is,
    where it is the most skin-like of the 7x7 cells around it; its box spans five cells at stride 32 (one, too small to
    count, at 8 and 16), with the five landmarks at fixed places in it."""
    g = G()
    f = skin(g, 'input', 1 / 255, bgr=True)
    kps = [-0.6, -0.5, 0.6, -0.5, 0, 0.25, -0.5, 1.0, 0.5, 1.0]
    outputs = []

    def flat(x, width, name):
        t = g.op('Transpose', x, perm=[0, 2, 3, 1])
        return g.op('Reshape', t, np.array([1, -1, width], np.int64), out=name)

    heads = {}
    for s in (8, 16, 32):
        cell = g.op('AveragePool', f, kernel_shape=[s, s], strides=[s, s])
        for _ in range(2):
            cell = g.op('AveragePool', cell, kernel_shape=[3, 3], pads=[1, 1, 1, 1])
        below_peak = g.op('Sub', g.op('MaxPool', cell, kernel_shape=[7, 7], pads=[3, 3, 3, 3]), cell)
        logit = lambda bias: g.op('Sub', g.op('Conv', cell, np.full((1, 1, 1, 1), 150.0), np.array([bias])),
                                  g.op('Conv', below_peak, np.full((1, 1, 1, 1), 2000.0)))
        size = np.log(5 if s == 32 else 1)
        heads[s] = [
            flat(g.op('Sigmoid', logit(-4.0)), 1, f'cls_{s}'),
            flat(g.op('Sigmoid', logit(-3.0)), 1, f'obj_{s}'),
            flat(g.op('Conv', cell, np.zeros((4, 1, 1, 1)), np.array([0.5, 0.5, size, size])), 4, f'bbox_{s}'),
            flat(g.op('Conv', cell, np.zeros((10, 1, 1, 1)), np.array(kps) + 0.5), 10, f'kps_{s}')]
    for k, width in enumerate((1, 1, 4, 10)):
        for s in (8, 16, 32):
            outputs.append(h.make_tensor_value_info(heads[s][k], T.FLOAT, [1, None, width]))
    inp = h.make_tensor_value_info('input', T.FLOAT, [1, 3, 'height', 'width'])
    g.save(path, [inp], outputs, opset=11)


def clip_vision(path, common):
    """[1,3,224,224] -> [1,512]: the picture pooled to 8x8x3 through a fixed projection, plus the
    component every CLIP embedding shares."""
    g = G()
    pooled = g.op('Reshape', g.op('AveragePool', 'pixel_values', kernel_shape=[28, 28], strides=[28, 28]),
                  np.array([1, 192], np.int64))
    g.op('Add', g.op('MatMul', pooled, rng.normal(0, 1 / np.sqrt(192), (192, 512))), common * 1.2, out='image_embeds')
    g.save(path, [image_input('pixel_values', 224)], [h.make_tensor_value_info('image_embeds', T.FLOAT, [1, 512])])


def clip_text(path, vocab_size, common):
    """input_ids, attention_mask [1,77] int64 -> [1,512]: the mean of the tokens' embeddings plus the
    shared component."""
    g = G()
    tokens = g.op('Gather', rng.normal(0, 1, (vocab_size, 512)), 'input_ids')
    mask = g.op('Unsqueeze', g.op('Cast', 'attention_mask', to=T.FLOAT), np.array([2], np.int64))
    total = g.op('ReduceSum', g.op('Mul', tokens, mask), np.array([1], np.int64), keepdims=0)
    mean = g.op('Div', total, g.op('ReduceSum', mask, np.array([1], np.int64), keepdims=0))
    g.op('Add', mean, common * 0.5, out='text_embeds')
    ids = [h.make_tensor_value_info(name, T.INT64, [1, 77]) for name in ('input_ids', 'attention_mask')]
    g.save(path, ids, [h.make_tensor_value_info('text_embeds', T.FLOAT, [1, 512])])


WORDS = ('a photo of the and with in on sky sea water tree forest mountain city street building house road '
         'people person portrait face woman man child dog cat bird flower grass field beach sunset night light '
         'red green blue yellow orange white black brown nature landscape travel summer winter').split()


def tokenizer(folder):
    """Byte-level BPE files as ClipTokenizer reads them: every byte alone and word-final, the merges that
    spell WORDS, and the two special tokens."""
    table = [chr(b) if (33 <= b <= 126 or 161 <= b <= 172 or 174 <= b <= 255) else None for b in range(256)]
    extra = iter(range(256, 512))
    table = [t if t else chr(next(extra)) for t in table]
    vocab = table + [t + '</w>' for t in table]
    merges = []
    for word in WORDS:
        parts = list(word[:-1]) + [word[-1] + '</w>']
        while len(parts) > 1:
            pair = f'{parts[0]} {parts[1]}'
            if pair not in merges:
                merges.append(pair)
                vocab.append(parts[0] + parts[1])
            parts[:2] = [parts[0] + parts[1]]
    vocab += ['<|startoftext|>', '<|endoftext|>']
    ids = {token: i for i, token in enumerate(dict.fromkeys(vocab))}
    ids['~stand-in vocabulary (stubs/model-pack/make_pack.py), not CLIP\'s'] = len(ids)
    os.makedirs(folder, exist_ok=True)
    with open(os.path.join(folder, 'vocab.json'), 'w', encoding='utf-8') as out:
        json.dump(ids, out, ensure_ascii=False)
    with open(os.path.join(folder, 'merges.txt'), 'w', encoding='utf-8') as out:
        out.write('#version: 0.2 stand-in merges (stubs/model-pack/make_pack.py), not CLIP\'s\n')
        out.write('\n'.join(merges) + '\n')
    return len(ids)


def upscaler(folder):
    """Real-ESRGAN x4plus in shape: [1,3,h,w] RGB 0..1 -> [1,3,4h,4w], a cubic 4x resize and a light
    sharpening whose kernel is the external data file real_esrgan_x4plus.data."""
    g = G()
    big = g.op('Resize', 'input', '', np.array([1.0, 1, 4, 4]), mode='cubic')
    kernel = np.array([[0, -0.05, 0], [-0.05, 1.2, -0.05], [0, -0.05, 0]])
    sharp = g.op('Conv', big, np.tile(kernel, (3, 1, 1, 1)), group=3, pads=[1, 1, 1, 1])
    g.op('Clip', sharp, 0.0, 1.0, out='output')
    inp = h.make_tensor_value_info('input', T.FLOAT, [1, 3, 'height', 'width'])
    if os.path.exists(os.path.join(folder, 'real_esrgan_x4plus.data')):
        os.remove(os.path.join(folder, 'real_esrgan_x4plus.data'))  # onnx appends to it
    out = h.make_tensor_value_info('output', T.FLOAT, [1, 3, 'height4', 'width4'])
    g.save(os.path.join(folder, 'real_esrgan_x4plus.onnx'), [inp], [out], external='real_esrgan_x4plus.data')
    with open(os.path.join(folder, 'real_esrgan_x4plus.metadata.json'), 'w') as f:
        json.dump({'stand_in': STAND_IN, 'scale': 4, 'tile_size': 128, 'input_range': '0..1',
                   'output_range': '0..1'}, f, indent=2)


def models_root(program):
    """AiContentDirectory.Resolve("AiModels"): the first AiModels folder up from the program, else beside it."""
    here = os.path.abspath(program)
    for _ in range(6):
        for sub in ('AiModels', 'SytaRio.Services/AiModels'):
            if os.path.isdir(os.path.join(here, sub)):
                return os.path.join(here, sub)
        here = os.path.dirname(here)
    return os.path.join(os.path.abspath(program), 'AiModels')


def manifest(root):
    """.sytario-ai-assets.json as AiAssetInstallationHelpers.UpsertEntryAsync writes it."""
    now = datetime.datetime.now(datetime.timezone.utc).strftime('%Y-%m-%dT%H:%M:%S.%fZ')
    assets = []
    for rel, file_id in ASSETS.items():
        with open(os.path.join(root, rel), 'rb') as f:
            sha = hashlib.sha256(f.read()).hexdigest().upper()
        assets.append({'fileName': os.path.basename(rel), 'targetRelativePath': rel, 'sourceUrl': HOST + file_id,
                       'fileId': file_id, 'originalName': os.path.basename(rel), 'versionNumber': 1,
                       'sha256': sha, 'installedUtc': now})
    with open(os.path.join(root, '.sytario-ai-assets.json'), 'w') as out:
        json.dump({'assets': assets}, out, indent=2)


def onnx_runtime(program, data):
    """The ONNX Runtime library of the build copied into LocalAI/onnx/<runtime id>, recorded in
    local-ai-state.json, as LocalAiManagementService.EnsureManagedOnnxRuntimeAsync leaves them."""
    arch = {'x86_64': 'x64', 'aarch64': 'arm64'}[platform.machine()]
    native = os.path.join(program, 'runtimes', f'linux-{arch}', 'native')
    local_ai = os.path.join(data, 'shared', 'LocalAI')
    runtime_id = f'onnx-linux-{arch}-cpu'
    target = os.path.join(local_ai, 'onnx', runtime_id, 'lib')
    os.makedirs(target, exist_ok=True)
    for name in os.listdir(native):
        if name.startswith('libonnxruntime'):
            shutil.copy2(os.path.join(native, name), target)
    state_path = os.path.join(local_ai, 'local-ai-state.json')
    state = json.load(open(state_path)) if os.path.exists(state_path) else {'Benchmarks': {}}
    state.update(OnnxRuntimeId=runtime_id, OnnxVersion='1.20.1', OnnxBackend='cpu',
                 UpdatedUtc=datetime.datetime.now(datetime.timezone.utc).isoformat().replace('+00:00', 'Z'))
    with open(state_path, 'w') as out:
        json.dump(state, out, indent=2)
    return target


def main(argv):
    if not argv or argv[0].startswith('-'):
        sys.exit(__doc__)
    program = argv[0]
    data_home = os.environ.get('XDG_DATA_HOME') or os.path.join(os.path.expanduser('~'), '.local', 'share')
    data = argv[argv.index('--data') + 1] if '--data' in argv else os.path.join(data_home, 'SytaRio')
    root = models_root(program)
    os.makedirs(root, exist_ok=True)
    common = rng.normal(0, 1, 512)
    common *= 14 / np.linalg.norm(common)
    yolo(os.path.join(root, 'yolov10n.onnx'))
    u2net(os.path.join(root, 'u2netp.onnx'))
    bisenet(os.path.join(root, 'face_parsing_bisenet.onnx'))
    yunet(os.path.join(root, 'face_detection_yunet_2023mar.onnx'))
    vocab_size = tokenizer(os.path.join(root, 'tokenizer'))
    clip_vision(os.path.join(root, 'clip-ViT-B-32-vision.onnx'), common)
    clip_text(os.path.join(root, 'clip-ViT-B-32-text.onnx'), vocab_size, common)
    upscaler(root)
    manifest(root)
    print(f'stand-in model pack written to {root}')
    print(f'ONNX Runtime copied to {onnx_runtime(program, os.path.abspath(data))}')


if __name__ == '__main__':
    main(sys.argv[1:])
