// Stands in for the XNA effect CrossFade.fx: the sprite's texture (s0) cross-faded into
// ColourMap2 (s1) by FadeAmount (c1.x), tinted by TintColour (c0) and the vertex colour.
#ifdef GL_ES
precision mediump float;
precision mediump int;
#endif

uniform vec4 ps_uniforms_vec4[2];
#define ps_c0 ps_uniforms_vec4[0]
#define ps_c1 ps_uniforms_vec4[1]
uniform sampler2D ps_s0;
uniform sampler2D ps_s1;
varying vec4 vFrontColor;
#define ps_v0 vFrontColor
varying vec4 vTexCoord0;
#define ps_t0 vTexCoord0
#define ps_oC0 gl_FragColor

void main()
{
	ps_oC0 = mix(texture2D(ps_s0, ps_t0.xy), texture2D(ps_s1, ps_t0.xy), ps_c1.x) * ps_c0 * ps_v0;
}
