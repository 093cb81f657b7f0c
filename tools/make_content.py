# Stands in for the content MGCB cannot build here: the two effects (as MonoGame MGFX effects
# around tools/shaders/*.glsl), the XACT audio files and the videos (as duration stand-ins).
# Usage: python3 make_content.py OUTDIR. Writes OUTDIR/0/Content/...; a file whose path differs
# from an earlier one only in case (BB1Player, BB1player) goes to OUTDIR/1/Content/..., as MSBuild
# would merge the two.
import os
import shutil
import struct
import sys
import zlib

# Effect parameters: (name, class, type, rows, columns), class 0 scalar, 1 vector, 3 object,
# type 3 float, 7 Texture2D. Float parameters fill ps_uniforms_vec4[0], [1], ... in order;
# textures are bound to ps_s1, ps_s2, ... (ps_s0 is the sprite's own texture, set by SpriteBatch).
EFFECTS = {
    'CrossFade': [('ColourMap2', 3, 7, 0, 0), ('TintColour', 1, 3, 1, 4), ('FadeAmount', 0, 3, 1, 1)],
    'PostProcessRipple': [('fTimer', 0, 3, 1, 1), ('fxStrength', 0, 3, 1, 1)],
}
CUES = ['Bounce_01', 'Bounce_02', 'three', 'two', 'one', 'go', 'Warp_01', 'coins', 'death',
        'Game Over', 'ScoreAdd', 'Reverse']
# Video durations in milliseconds.
VIDEOS = {'BBXETitleEncd': 8000, 'BB1Player': 6000, 'BB1player': 6000, 'BB2player': 6000, 'BBXETut': 10000}


def string(s):
    # A .NET BinaryWriter string: 7-bit encoded length, then the bytes.
    b = s.encode()
    n, out = len(b), b''
    while n > 127:
        out += bytes([n & 127 | 128])
        n >>= 7
    return out + bytes([n]) + b


def write(path, data):
    written.append(path.lower())
    path = os.path.join(sys.argv[1], str(written.count(path.lower()) - 1), 'Content', path)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, 'wb') as f:
        f.write(data)


def xnb(path, reader, data):
    body = b'\x01' + string(reader) + struct.pack('<i', 0) + b'\x00\x01' + data
    write(path + '.xnb', b'XNBd\x05\x00' + struct.pack('<i', len(body) + 10) + body)


def mgfx(glsl, params):
    values = [i for i, p in enumerate(params) if p[2] == 3]
    textures = [i for i, p in enumerate(params) if p[2] == 7]
    i32 = lambda *v: struct.pack('<%di' % len(v), *v)
    out = b'MGFX\x0a\x00' + struct.pack('<I', zlib.crc32(glsl)) + i32(1)
    out += string('ps_uniforms_vec4') + struct.pack('<hi', 16 * len(values), len(values))
    out += b''.join(struct.pack('<iH', p, 16 * r) for r, p in enumerate(values))
    out += i32(1) + b'\x00' + i32(len(glsl)) + glsl + bytes([len(textures)])
    for s, p in enumerate(textures, 1):
        out += bytes([0, s, s, 0]) + string('ps_s%d' % s) + bytes([p])
    out += b'\x01\x00\x00' + i32(len(params))
    for name, cls, typ, rows, cols in params:
        out += bytes([cls, typ]) + string(name) + string('') + i32(0) + bytes([rows, cols]) + i32(0, 0)
        out += bytes(4 * rows * cols)
    out += i32(1) + string('Technique1') + i32(0, 1) + string('Pass1') + i32(0, -1, 0) + b'\x00\x00\x00'
    return out + b'MGFX'


written = []
shutil.rmtree(sys.argv[1], ignore_errors=True)
for name, params in EFFECTS.items():
    with open(os.path.join(os.path.dirname(__file__), 'shaders', name + '.glsl'), 'rb') as f:
        data = mgfx(f.read(), params)
    xnb('Shaders/' + name, 'Microsoft.Xna.Framework.Content.EffectReader, Microsoft.Xna.Framework.Graphics, '
        'Version=4.0.0.0, Culture=neutral, PublicKeyToken=842cf8be1de50553', struct.pack('<i', len(data)) + data)

# Global settings: no variables, curves or reverb; one category "Default" (no instance limit, 0 dB).
write('Audio/BBSounds.xgs', b'XGSF' + struct.pack('<3H2IB7H11I', 0, 42, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0,
                                                  77, 0, 0, 0, 0, 0, 87, 0, 0, 0, 0)
      + b'\xff\x00\x00\x00\x00\x00\x00\x00\xb4\x00Default\x00')

# Wave bank "InGameSFX": one wave, 0.1 s of silence, 16-bit mono PCM at 22050 Hz.
wave = bytes(4410)
write('Audio/InGameSFX.xwb', b'WBND' + struct.pack('<12i', 46, 44, 52, 84, 136, 16, 0, 0, 0, 0, 152, len(wave))
      + struct.pack('<2i64s3i', 0, 1, b'InGameSFX', 16, 0, 0)
      + struct.pack('<iIii', 0, 1 << 2 | 22050 << 5 | 2 << 23 | 1 << 31, 0, len(wave)) + wave)

# Sound bank: one simple cue per name, all playing one simple sound (category 0, 0 dB, wave 0).
names = '\0'.join(CUES).encode()
n = len(CUES)
write('Audio/InGameSFX.xsb', b'SDBK' + struct.pack('<3H2IB4HBHHH10I', 0, 43, 0, 0, 0, 0, n, 0, 0, n, 1, 1,
                                                   len(names), 0, 138, 0, 150 + 5 * n, 0, 0, 0, 74, 0, 0, 0)
      + struct.pack('<64s', b'InGameSFX') + struct.pack('<BI', 0, 138 + 5 * n) * n
      + b'\x00\x00\x00\xb4\x00\x00\x00\x00\x00\x00\x00\x00' + names)

for name, ms in VIDEOS.items():
    xnb('GameMenu/' + name, 'Microsoft.Xna.Framework.Content.VideoPlaceholderReader, BlazingBalls', struct.pack('<i', ms))
