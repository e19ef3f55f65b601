/*
 * Holds a GLSL vertex and fragment shader pair as string constants for one mesh whose per-vertex
 * float material code picks its behaviour. Both stages read the time, hour, rain and snow
 * uniforms, so they need matching values. ATTR, OUT, IN and FRAG are not GLSL qualifiers and must
 * be substituted before compiling.
 */
namespace Gml.Launcher.Core.Scene;

internal static class LandscapeShaders
{
    /// <summary>
    /// Material codes are tested against half-way bounds, so a float near a whole number still
    /// picks one code. Code 2 scrolls along x with time and wraps into [-70, 70). Codes 5 and 6
    /// circle with the hour angle a = (hour-6)/24·2π, code 6 half a turn behind: at hour 12, code 5
    /// is offset by (0, 40, -55) and code 6 by (0, -30, -55). Codes 8 and up fall through a 28-unit
    /// band, at 13 units per time unit without snow and 1.5 with full snow, swaying with snow and
    /// slanting with rain.
    /// </summary>
    public const string Vertex = @"ATTR vec3 position;
ATTR vec3 normal;
ATTR vec3 color;
ATTR float material;
OUT vec3 vWorld;
OUT vec3 vNormal;
OUT vec3 vColor;
OUT float vMaterial;
uniform mat4 mvp;
uniform float time;
uniform float hour;
uniform float snow;
uniform float rain;
void main() {
    vec3 p = position;
    if(material > 1.5 && material < 2.5) p.x = mod(p.x + time * .12, 140.0) - 70.0;
    if(material > 4.5 && material < 6.5) {
        float a = (hour - 6.0) / 24.0 * 6.283185;
        if(material > 5.5) a += 3.141593;
        p += vec3(cos(a)*42.0, sin(a)*35.0+5.0, -55.0);
    }
    if(material > 7.5) {
        p.y = mod(p.y - time * mix(13.0,1.5,snow),28.0);
        p.x += sin(time*.5 + position.z)*snow*.6;
        p.x += p.y*.12*rain;
    }
    vWorld=p; vNormal=normal; vColor=color; vMaterial=material;
    gl_Position = mvp * vec4(p,1.0);
}";

    /// <summary>
    /// The sun direction uses the vertex stage's hour angle, with its height held at 0.3 or more.
    /// Code 0 gets snow on upward faces, rain darkening and shadows from eight fixed tree points
    /// shifted away from the sun, capped at 0.65. Code 1 mixes in the sky by a Fresnel term, plus
    /// specular and rain rings. Codes 2, 7 and 8 discard fragments by a position hash or by cloud,
    /// daylight and rain or snow levels. Codes 5 to 7 keep only 12% of the distance fog.
    /// </summary>
    public const string Fragment = @"IN vec3 vWorld;
IN vec3 vNormal;
IN vec3 vColor;
IN float vMaterial;
uniform vec3 sky;
uniform vec3 eye;
uniform float daylight;
uniform float warmth;
uniform float time;
uniform float hour;
uniform float cloud;
uniform float rain;
uniform float snow;
uniform float fog;
uniform float shadows;
uniform float glow;
uniform float flash;
float hash(vec3 p) { return fract(sin(dot(p,vec3(12.9898,78.233,37.719)))*43758.5453); }
float treeShadow(vec2 tree,vec2 pos,vec2 offset) {
    vec2 p=pos-tree-offset;
    return 1.0-smoothstep(1.0,3.4,length(p));
}
void main() {
    vec3 p=vWorld;
    vec3 n=normalize(vNormal);
    float a=(hour-6.0)/24.0*6.283185;
    vec3 sun=normalize(vec3(cos(a),max(.3,abs(sin(a))),-.5));
    vec3 tint=mix(vec3(.55,.68,1.0),vec3(1.0,.98,.87),daylight);
    tint=mix(tint,vec3(1.0,.72,.48),warmth*.4);
    float diffuse=max(dot(n,sun),0.0);
    float light=.23+daylight*(.40+diffuse*.43)*(1.0-cloud*.25);
    vec3 col=vColor;
    float pixel=hash(floor(p*8.0 + n*.01));
    col*=.88+pixel*.22;
    if(vMaterial<.5) {
        col=mix(col,vec3(.83,.89,.91),snow*max(n.y,0.0)*.8);
        col*=1.0-rain*.17;
        vec2 offset=-sun.xz*2.5/max(sun.y,.3);
        float shade=treeShadow(vec2(-14,2),p.xz,offset)+treeShadow(vec2(-10,-9),p.xz,offset)
            +treeShadow(vec2(-18,-14),p.xz,offset)+treeShadow(vec2(10,-12),p.xz,offset)
            +treeShadow(vec2(16,-3),p.xz,offset)+treeShadow(vec2(18,-18),p.xz,offset)
            +treeShadow(vec2(-6,-18),p.xz,offset)+treeShadow(vec2(12,8),p.xz,offset);
        light*=1.0-min(shade,.65)*shadows*max(n.y,0.0)*daylight*(1.0-cloud*.6);
    }
    col*=light*tint;
    if(vMaterial>.5 && vMaterial<1.5) {
        float ripple=sin(p.x*3.0+time*.7)*cos(p.z*2.0-time*.5)*.04;
        vec3 wn=normalize(vec3(ripple,1.0,ripple));
        vec3 view=normalize(eye-p);
        float fresnel=pow(1.0-max(dot(wn,view),0.0),3.0);
        col=mix(col,sky*.85,.45+fresnel*.4);
        float spec=pow(max(dot(reflect(-sun,wn),view),0.0),64.0);
        col+=vec3(1.0,.75,.43)*spec*.6*daylight;
        float rings=sin(length(fract(p.xz*.8)-.5)*40.0-time*6.0);
        col+=rain*max(0.0,rings-.8)*.12;
    }
    if(vMaterial>1.5 && vMaterial<2.5) {
        if(hash(floor(p.zxx*.03))>cloud+.15) discard;
        col=mix(vec3(.68,.75,.83)*(.3+daylight*.7),vec3(.25,.30,.37),cloud*.65);
        col*=.8+max(n.y,0.0)*.2;
        col=mix(col,vec3(.83,.49,.38),warmth*.25);
    }
    if(vMaterial>3.5 && vMaterial<4.5) col=vec3(1.0,.63,.25)*(.7+glow*.3);
    if(vMaterial>4.5 && vMaterial<6.5) {
        col=vColor*(.85+pixel*.15);
        if(vMaterial>5.5) col*=.8+floor(pixel*3.0)*.10;
    }
    if(vMaterial>6.5 && vMaterial<7.5) {
        if(daylight>.4 || cloud>.65) discard;
        col=vColor*(.5+hash(floor(p))* .5)*(1.0-daylight*2.0);
    }
    if(vMaterial>7.5) {
        if(rain+snow<.05 || hash(floor(p.xzz))>max(rain,snow)) discard;
        col=mix(sky*.6+vec3(.12),vec3(.86,.91,.96),snow);
    }
    if(vMaterial<1.5) {
        float lamp=exp(-length(p-vec3(-2,4.5,5))*.55)+exp(-length(p-vec3(10,4.5,5))*.55);
        col+=vec3(1.0,.47,.13)*lamp*(1.0-daylight*.8)*(.4+glow*.6);
    }
    float distanceFog=1.0-exp(-length(p-eye)*(.008+fog*.026));
    if(vMaterial>4.5 && vMaterial<7.5) distanceFog*=.12;
    col=mix(col,sky,distanceFog);
    col+=vec3(.18,.20,.23)*flash;
    FRAG=vec4(clamp(col,0.0,1.0),1.0);
}";
}
