// Stands in for the XNA effect PostProcessRipple.fx: the sprite's texture (s0) sampled through
// a ripple that moves with fTimer (c0.x) and is fxStrength (c1.x) in size.
#ifdef GL_ES
precision mediump float;
precision mediump int;
#endif

uniform vec4 ps_uniforms_vec4[2];
#define ps_c0 ps_uniforms_vec4[0]
#define ps_c1 ps_uniforms_vec4[1]
uniform sampler2D ps_s0;
varying vec4 vFrontColor;
#define ps_v0 vFrontColor
varying vec4 vTexCoord0;
#define ps_t0 vTexCoord0
#define ps_oC0 gl_FragColor

void main()
{
	vec2 uv = ps_t0.xy + vec2(sin(ps_t0.y * 30.0 + ps_c0.x), cos(ps_t0.x * 30.0 + ps_c0.x)) * ps_c1.x * 0.01;
	ps_oC0 = texture2D(ps_s0, uv) * ps_v0;
}
