/*
 * Turns a DRM scanout buffer into pixel bytes with OpenGL ES. The constructor opens a GBM device
 * on the DRM descriptor, brings up an EGL display, a context and a 1×1 pbuffer surface, checks for
 * dma-buf import support, and loads the image functions by pointer. Importiere wraps the buffer
 * planes as an EGL image, which the caller passes to Lies and later returns through Gib. Lies
 * makes the context current for the call only, draws the image through a channel-swapping shader
 * into a texture attached to a framebuffer, and reads it back. Dispose tears down whatever the
 * constructor managed to create.
 */
namespace ElvaVik.Probe.MacHost;

using System.Runtime.InteropServices;

/// <summary>Imports one Linux KMS scanout buffer as an external OpenGL ES texture and reads its pixels on the GPU.</summary>
internal sealed class EglBildleser : IDisposable
{
    private const string Egl = "libEGL.so.1", Gl = "libGLESv2.so.2", Gbm = "libgbm.so.1";
    /// <summary>
    /// These entry points are reached only through eglGetProcAddress, so they are called as
    /// delegates rather than imported.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate nint PlattformDisplay(uint platform, nint native, int* attributes);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate nint ErzeugeBild(nint display, nint context, uint target, nint buffer, int* attributes);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint ZerstoereBild(nint display, nint image);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void BindeBild(uint target, nint image);
    [DllImport(Gbm)] private static extern nint gbm_create_device(int fd);
    [DllImport(Gbm)] private static extern void gbm_device_destroy(nint device);
    [DllImport(Egl)] private static extern nint eglGetProcAddress([MarshalAs(UnmanagedType.LPStr)] string name);
    [DllImport(Egl)] private static extern uint eglInitialize(nint display, out int major, out int minor);
    [DllImport(Egl)] private static extern nint eglQueryString(nint display, int name);
    [DllImport(Egl)] private static extern uint eglBindAPI(uint api);
    [DllImport(Egl)] private static extern uint eglChooseConfig(nint display, int[] attrs, out nint config, int size, out int count);
    [DllImport(Egl)] private static extern nint eglCreateContext(nint display, nint config, nint shared, int[] attrs);
    [DllImport(Egl)] private static extern nint eglCreatePbufferSurface(nint display, nint config, int[] attrs);
    [DllImport(Egl)] private static extern uint eglMakeCurrent(nint display, nint draw, nint read, nint context);
    [DllImport(Egl)] private static extern int eglGetError();
    [DllImport(Egl)] private static extern uint eglDestroySurface(nint display, nint surface);
    [DllImport(Egl)] private static extern uint eglDestroyContext(nint display, nint context);
    [DllImport(Egl)] private static extern uint eglTerminate(nint display);
    [DllImport(Gl)] private static extern void glGenTextures(int count, out uint texture);
    [DllImport(Gl)] private static extern void glGenFramebuffers(int count, out uint framebuffer);
    [DllImport(Gl)] private static extern void glBindTexture(uint target, uint texture);
    [DllImport(Gl)] private static extern void glBindFramebuffer(uint target, uint framebuffer);
    [DllImport(Gl)] private static extern void glFramebufferTexture2D(uint target, uint attachment, uint textureTarget, uint texture, int level);
    [DllImport(Gl)] private static extern uint glCheckFramebufferStatus(uint target);
    [DllImport(Gl)] private static extern void glPixelStorei(uint name, int value);
    [DllImport(Gl)] private static extern unsafe void glReadPixels(int x, int y, int width, int height, uint format, uint type, void* pixels);
    [DllImport(Gl)] private static extern uint glGetError();
    [DllImport(Gl)] private static extern void glDeleteTextures(int count, ref uint texture);
    [DllImport(Gl)] private static extern void glDeleteFramebuffers(int count, ref uint framebuffer);
    [DllImport(Gl)] private static extern nint glGetString(uint name);
    [DllImport(Gl)] private static extern uint glCreateShader(uint type);
    [DllImport(Gl)] private static extern unsafe void glShaderSource(uint shader, int count, ref nint source, int* lengths);
    [DllImport(Gl)] private static extern void glCompileShader(uint shader);
    [DllImport(Gl)] private static extern void glGetShaderiv(uint shader, uint name, out int value);
    [DllImport(Gl)] private static extern void glDeleteShader(uint shader);
    [DllImport(Gl)] private static extern uint glCreateProgram();
    [DllImport(Gl)] private static extern void glAttachShader(uint program, uint shader);
    [DllImport(Gl)] private static extern void glBindAttribLocation(uint program, uint index, string name);
    [DllImport(Gl)] private static extern void glLinkProgram(uint program);
    [DllImport(Gl)] private static extern void glGetProgramiv(uint program, uint name, out int value);
    [DllImport(Gl)] private static extern void glDeleteProgram(uint program);
    [DllImport(Gl)] private static extern void glUseProgram(uint program);
    [DllImport(Gl)] private static extern int glGetUniformLocation(uint program, string name);
    [DllImport(Gl)] private static extern void glUniform1i(int location, int value);
    [DllImport(Gl)] private static extern void glActiveTexture(uint texture);
    [DllImport(Gl)] private static extern void glTexParameteri(uint target, uint name, int value);
    [DllImport(Gl)] private static extern unsafe void glTexImage2D(uint target, int level, int format, int width, int height, int border, uint inputFormat, uint type, void* pixels);
    [DllImport(Gl)] private static extern void glViewport(int x, int y, int width, int height);
    [DllImport(Gl)] private static extern void glEnableVertexAttribArray(uint index);
    [DllImport(Gl)] private static extern void glDisableVertexAttribArray(uint index);
    [DllImport(Gl)] private static extern unsafe void glVertexAttribPointer(uint index, int size, uint type, byte normalized, int stride, void* pointer);
    [DllImport(Gl)] private static extern void glDrawArrays(uint mode, int first, int count);

    /// <summary>
    /// Zero means "not created"; Dispose relies on this to tolerate a half-built instance.
    /// </summary>
    private nint _gbm, _display, _kontext, _flaeche;
    private uint _textur, _fbo, _externTextur, _leseTextur, _programm;
    /// <summary>
    /// Size of the read texture currently allocated; Lies reallocates only when the requested size
    /// differs.
    /// </summary>
    private int _leseBreite, _leseHoehe;
    private ErzeugeBild _erzeuge = null!;
    private ZerstoereBild _zerstoere = null!;
    private BindeBild _binde = null!;

    public unsafe EglBildleser(int drmFd)
    {
        try
        {
            _gbm = gbm_create_device(drmFd);
            if (_gbm == 0) throw new NotSupportedException("GBM-Gerät nicht verfügbar.");
            const uint platformGbm = 0x31D7;
            // The GBM device becomes the native display, so EGL works directly on the DRM device
            // without a window system.
            _display = Funktion<PlattformDisplay>("eglGetPlatformDisplayEXT").Invoke(platformGbm, _gbm, null);
            if (_display == 0 || eglInitialize(_display, out _, out _) == 0) Fehler("EGL initialisieren");
            // Extension names come back space-separated; a null result is treated as an empty
            // list, which fails the check below.
            var extensions = (Marshal.PtrToStringAnsi(eglQueryString(_display, 0x3055)) ?? "").Split(' ');
            foreach (var name in new[] { "EGL_EXT_image_dma_buf_import", "EGL_EXT_image_dma_buf_import_modifiers" })
                if (!extensions.Contains(name)) throw new NotSupportedException(name + " fehlt im Grafiktreiber.");
            if (eglBindAPI(0x30A0) == 0) Fehler("OpenGL ES wählen");
            // Attribute list of key/value pairs requesting an 8-bit-per-channel configuration;
            // only the first match is used.
            int[] config = { 0x3033, 1, 0x3040, 4, 0x3024, 8, 0x3023, 8, 0x3022, 8, 0x3021, 8, 0x3038 };
            if (eglChooseConfig(_display, config, out var chosen, 1, out var count) == 0 || count == 0) Fehler("EGL-Konfiguration wählen");
            _kontext = eglCreateContext(_display, chosen, 0, new[] { 0x3098, 2, 0x3038 });
            // The 1×1 pbuffer exists only to make the context current; all rendering goes into the
            // framebuffer object.
            _flaeche = eglCreatePbufferSurface(_display, chosen, new[] { 0x3057, 1, 0x3056, 1, 0x3038 });
            if (_kontext == 0 || _flaeche == 0) Fehler("EGL-Kontext anlegen");
            _erzeuge = Funktion<ErzeugeBild>("eglCreateImageKHR");
            _zerstoere = Funktion<ZerstoereBild>("eglDestroyImageKHR");
            _binde = Funktion<BindeBild>("glEGLImageTargetTexture2DOES");
            // GL objects need a current context, which is released again right after; every later
            // GL call makes the context current itself.
            Aktiv();
            try { glGenTextures(1, out _textur); glGenFramebuffers(1, out _fbo); }
            finally { Frei(); }
        }
        catch { Dispose(); throw; }
    }

    private static T Funktion<T>(string name) where T : Delegate
    {
        var zeiger = eglGetProcAddress(name);
        // A missing entry point raises NotSupportedException instead of yielding a null delegate.
        return zeiger != 0 ? Marshal.GetDelegateForFunctionPointer<T>(zeiger) : throw new NotSupportedException(name + " fehlt im Grafiktreiber.");
    }
    /// <summary>
    /// Always throws; the message carries the EGL error code in hex.
    /// </summary>
    private static void Fehler(string schritt) => throw new InvalidOperationException($"{schritt}: EGL 0x{eglGetError():x}.");
    private void Aktiv()
    {
        if (eglMakeCurrent(_display, _flaeche, _flaeche, _kontext) == 0) Fehler("EGL aktivieren");
    }
    /// <summary>
    /// Unbinds the context from the calling thread so another thread can make it current.
    /// </summary>
    private void Frei() => eglMakeCurrent(_display, 0, 0, 0);

    public unsafe nint Importiere(int breite, int hoehe, uint format, ulong modifier, int[] fds, uint[] offsets, uint[] pitches)
    {
        // Accepts 1 to 4 planes and sides from 1 to 8192; offsets and pitches need at least as
        // many entries as fds.
        if (breite <= 0 || breite > 8192 || hoehe <= 0 || hoehe > 8192 || fds.Length is < 1 or > 4) throw new NotSupportedException("GPU-Bildabmessungen oder Ebenenzahl nicht unterstützt.");
        var attrs = new List<int> { 0x3057, breite, 0x3056, hoehe, 0x3271, unchecked((int)format) };
        for (var i = 0; i < fds.Length; i++)
        {
            // The fourth plane's attributes start at a separate base; the first three are spaced 3
            // apart, e.g. plane 1 starts at 0x3275.
            var baseAttr = i == 3 ? 0x3440 : 0x3272 + 3 * i;
            // The 64-bit modifier is split into low and high 32-bit halves and repeated for every
            // plane; an offset or pitch above int.MaxValue throws OverflowException.
            attrs.AddRange(new[] { baseAttr, fds[i], baseAttr + 1, checked((int)offsets[i]), baseAttr + 2, checked((int)pitches[i]), 0x3443 + 2 * i, unchecked((int)modifier), 0x3444 + 2 * i, unchecked((int)(modifier >> 32)) });
        }
        attrs.Add(0x3038);
        fixed (int* pAttrs = attrs.ToArray())
        {
            // No context or client buffer is passed: the buffer is described entirely by the
            // attribute list.
            var image = _erzeuge(_display, 0, 0x3270, 0, pAttrs);
            if (image == 0) Fehler("DRM-Puffer mit Modifier importieren");
            // The returned image must be handed back through Gib while the display is still alive.
            return image;
        }
    }
    private static unsafe uint Shader(uint art, string quelle)
    {
        var shader = glCreateShader(art); var source = Marshal.StringToCoTaskMemUTF8(quelle);
        // On a compile failure the shader object is deleted before throwing; the UTF-8 copy of the
        // source is freed in every case.
        try { glShaderSource(shader, 1, ref source, null); glCompileShader(shader); glGetShaderiv(shader, 0x8B81, out var ok); if (ok == 0) throw new NotSupportedException("GPU-Leseprogramm nicht kompilierbar."); return shader; }
        catch { glDeleteShader(shader); throw; }
        finally { Marshal.FreeCoTaskMem(source); }
    }
    /// <summary>
    /// Liest ein eingeführtes Bild über die Grafikkarte nach <paramref name="ziel"/>: BGRA, 4 Bytes je
    /// Pixel, Zeilen ohne Abstand, in der Zeilenfolge des Puffers. Der Shader vertauscht die Kanäle,
    /// damit das RGBA-Lesen die Bytes B, G, R, A schreibt.
    /// </summary>
    public unsafe void Lies(nint bild, int breite, int hoehe, byte* ziel)
    {
        // The context is current only for this call and released in finally, even if reading
        // throws.
        Aktiv();
        try
        {
            // The program is built on first use; if building fails, _programm stays 0 and the next
            // call retries.
            if (_programm == 0) Baue();
            glActiveTexture(0x84C0);
            glBindTexture(0x8D65 /*TEXTURE_EXTERNAL_OES*/, _externTextur);
            Naechster(0x8D65);
            // Binding the EGL image makes the scanout buffer the content of the external texture
            // without copying it on the CPU.
            _binde(0x8D65, bild);
            // The target texture keeps its storage across calls with the same size, so steady
            // capture avoids reallocating it.
            if (breite != _leseBreite || hoehe != _leseHoehe)
            {
                glBindTexture(0x0DE1, _leseTextur);
                glTexImage2D(0x0DE1, 0, 0x1908 /*RGBA*/, breite, hoehe, 0, 0x1908, 0x1401 /*UNSIGNED_BYTE*/, null);
                Naechster(0x0DE1);
                _leseBreite = breite;
                _leseHoehe = hoehe;
            }
            glBindFramebuffer(0x8D40, _fbo);
            glFramebufferTexture2D(0x8D40, 0x8CE0 /*COLOR_ATTACHMENT0*/, 0x0DE1, _leseTextur, 0);
            // An incomplete framebuffer throws before drawing; the finally block still releases
            // the context.
            if (glCheckFramebufferStatus(0x8D40) != 0x8CD5) throw new InvalidOperationException("GPU-Lesepuffer unvollständig.");
            glViewport(0, 0, breite, hoehe);
            glUseProgram(_programm);
            glUniform1i(glGetUniformLocation(_programm, "bild"), 0);
            // Two triangles as a strip covering the whole viewport, so every target pixel receives
            // one sample.
            var ecken = stackalloc float[] { -1, -1, 1, -1, -1, 1, 1, 1 };
            glEnableVertexAttribArray(0);
            glVertexAttribPointer(0, 2, 0x1406 /*FLOAT*/, 0, 0, ecken);
            glDrawArrays(5 /*TRIANGLE_STRIP*/, 0, 4);
            glDisableVertexAttribArray(0);
            // Alignment 1 makes rows exactly breite×4 bytes, so ziel must hold breite×hoehe×4
            // bytes.
            glPixelStorei(0x0D05 /*PACK_ALIGNMENT*/, 1);
            glReadPixels(0, 0, breite, hoehe, 0x1908, 0x1401, ziel);
            // The error is captured before unbinding the framebuffer, so that the unbind call
            // cannot mask it.
            var fehler = glGetError();
            glBindFramebuffer(0x8D40, 0);
            if (fehler != 0) throw new InvalidOperationException($"GPU-Bild lesen: GL 0x{fehler:x}.");
        }
        finally { Frei(); }
    }

    /// <summary>
    /// Einmal: Texturen und das Leseprogramm. highp, weil mediump-Koordinaten bei 4K ganze Pixel verlieren.
    /// </summary>
    private void Baue()
    {
        // Textures are reused if an earlier attempt already created them, so a retry does not leak
        // them.
        if (_externTextur == 0) glGenTextures(1, out _externTextur);
        if (_leseTextur == 0) glGenTextures(1, out _leseTextur);
        // Maps the corner positions -1…1 to texture coordinates 0…1.
        var ecke = Shader(0x8B31, "attribute vec2 lage; varying highp vec2 t; void main(){ t = (lage + 1.0) * 0.5; gl_Position = vec4(lage, 0.0, 1.0); }");
        uint flaeche;
        try
        {
            flaeche = Shader(0x8B30, "#extension GL_OES_EGL_image_external : require\nprecision highp float;\n" +
                "uniform samplerExternalOES bild; varying highp vec2 t; void main(){ gl_FragColor = texture2D(bild, t).bgra; }");
        }
        catch { glDeleteShader(ecke); throw; }
        // Pinning lage to attribute 0 before linking matches the attribute index used by Lies.
        var programm = glCreateProgram();
        glAttachShader(programm, ecke);
        glAttachShader(programm, flaeche);
        glBindAttribLocation(programm, 0, "lage");
        glLinkProgram(programm);
        // Deleting the shaders after linking only flags them; they are freed once the program is
        // deleted.
        glDeleteShader(ecke);
        glDeleteShader(flaeche);
        glGetProgramiv(programm, 0x8B82 /*LINK_STATUS*/, out var ok);
        // A failed link leaves _programm at 0, so a later call can try again.
        if (ok == 0) { glDeleteProgram(programm); throw new NotSupportedException("GPU-Leseprogramm nicht bindbar."); }
        _programm = programm;
    }

    /// <summary>Pixelgenau abtasten und am Rand nicht wiederholen.</summary>
    private static void Naechster(uint ziel)
    {
        glTexParameteri(ziel, 0x2801, 0x2600);
        glTexParameteri(ziel, 0x2800, 0x2600);
        glTexParameteri(ziel, 0x2802, 0x812F);
        glTexParameteri(ziel, 0x2803, 0x812F);
    }
    /// <summary>
    /// A zero handle is ignored; other handles must come from Importiere on this instance.
    /// </summary>
    public void Gib(nint bild) { if (bild != 0) _zerstoere(_display, bild); }
    public void Dispose()
    {
        if (_display != 0)
        {
            // GL objects are deleted only if the context can still be made current; otherwise only
            // the EGL objects are destroyed.
            if (_kontext != 0 && _flaeche != 0 && eglMakeCurrent(_display, _flaeche, _flaeche, _kontext) != 0)
            {
                if (_fbo != 0) glDeleteFramebuffers(1, ref _fbo);
                if (_textur != 0) glDeleteTextures(1, ref _textur);
                if (_externTextur != 0) glDeleteTextures(1, ref _externTextur);
                if (_leseTextur != 0) glDeleteTextures(1, ref _leseTextur);
                if (_programm != 0) glDeleteProgram(_programm);
                Frei();
            }
            if (_flaeche != 0) eglDestroySurface(_display, _flaeche);
            if (_kontext != 0) eglDestroyContext(_display, _kontext);
            eglTerminate(_display);
        }
        if (_gbm != 0) gbm_device_destroy(_gbm);
        // All handles are zeroed, so a second Dispose does nothing.
        _display = _gbm = _kontext = _flaeche = 0; _textur = _fbo = _externTextur = _leseTextur = _programm = 0;
    }
}
