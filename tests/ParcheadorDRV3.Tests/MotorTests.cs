using ParcheadorDRV3;
using static ParcheadorDRV3.Tests.Escenario;

namespace ParcheadorDRV3.Tests;

public class MotorTests
{
    /// <summary>
    /// a.stx is 220 bytes (11 × 20) and b.dat is 400 bytes.
    /// </summary>
    static readonly (string, byte[])[] Juego =
    {
        ("wrd_script/001/a.stx", Texto("original a ", 20)),
        ("b.dat", Texto("bbbb", 100)),
    };

    /// <summary>
    /// A shorter replacement reads back at the original size, padded with zeros.
    /// </summary>
    static byte[] ConCeros(byte[] b, int largo) => b.Concat(new byte[largo - b.Length]).ToArray();

    [Fact]
    public void Instalar_DesdeDatosPpk_ParcheaConRespaldo_YOtraInstalacionSustituyeALaAnterior()
    {
        using var e = new Escenario(Juego);
        var ppk = Path.Combine(e.BaseDir, Ppk.Nombre);
        Ppk.Empaquetar(e.Datos(("wrd_script/001/a.stx", Texto("traducido a ", 30)), ("b.dat", Texto("B", 10))), ppk);
        // Deleting the folder forces Instalar to read the packed datos.ppk.
        Directory.Delete(Path.Combine(e.BaseDir, "datos"), true);

        e.Instalar();

        Assert.Contains("Traducción instalada. Ya puedes jugar desde Steam.", e.Registro);
        // 360 bytes of text replace 220, yet the CPK size must not change.
        Assert.Equal(e.Original.Length, new FileInfo(e.Cpk).Length);
        Assert.Equal(Texto("traducido a ", 30), Leer(e.Cpk, "wrd_script/001/a.stx"));
        Assert.Equal(ConCeros(Texto("B", 10), 400), Leer(e.Cpk, "b.dat"));
        Assert.True(File.Exists(Path.Combine(e.Juego, "respaldo-traduccion", "demo.cpk", "deshacer.json")));

        Ppk.Empaquetar(e.Datos(("wrd_script/001/a.stx", Texto("segunda ", 5))), ppk);
        Directory.Delete(Path.Combine(e.BaseDir, "datos"), true);
        e.Instalar();

        Assert.Contains("Quitando la versión anterior de la traducción en demo.cpk...", e.Registro);
        Assert.Equal(ConCeros(Texto("segunda ", 5), 220), Leer(e.Cpk, "wrd_script/001/a.stx"));
        // b.dat is missing from the second set, so it reads back as the original once the earlier
        // install is removed.
        Assert.Equal(Texto("bbbb", 100), Leer(e.Cpk, "b.dat"));
    }

    [Fact]
    public void Desinstalar_DevuelveElCpkOriginalByteAByte()
    {
        using var e = new Escenario(Juego);
        e.Datos(("wrd_script/001/a.stx", Texto("traducido a ", 30)), ("b.dat", Texto("B", 10)));
        e.Instalar();
        Assert.NotEqual(e.Original, File.ReadAllBytes(e.Cpk));

        e.Desinstalar();

        Assert.Equal(e.Original, File.ReadAllBytes(e.Cpk));
        Assert.Contains("Juego devuelto a su versión original (inglés).", e.Registro);
        Assert.False(Directory.Exists(Path.Combine(e.Juego, "respaldo-traduccion")));
    }

    [Fact]
    public void SinVentana_EscribeElProcesoEnSuArchivoDeRegistro()
    {
        using var e = new Escenario(Juego);
        e.Datos(("b.dat", Texto("B", 10)));
        e.Instalar();
        var log = Path.Combine(e.Raiz, "registro.txt");

        new Ventana().SinVentana(false, e.Juego, log);

        Assert.Equal(new[] { "Restaurado demo.cpk", "Juego devuelto a su versión original (inglés)." }, File.ReadAllLines(log));
        Assert.Equal(e.Original, File.ReadAllBytes(e.Cpk));
    }

    [Fact]
    public void Instalar_NoTocaNada_SiElCpkNoEsElOriginal_OSiDatosPpkEstaDanado()
    {
        using var e = new Escenario(Juego);
        e.Datos(("b.dat", Texto("B", 10)));
        var huellas = Path.Combine(e.BaseDir, "huellas.txt");
        var buena = File.ReadAllText(huellas);
        // 64 zeros cannot match the real fingerprint.
        File.WriteAllText(huellas, "demo.cpk " + new string('0', 64));

        e.Instalar();

        Assert.Contains(e.Registro, l => l.StartsWith("demo.cpk no es la versión original del juego."));
        Assert.Equal(e.Original, File.ReadAllBytes(e.Cpk));

        File.WriteAllText(huellas, buena);
        var ppk = Path.Combine(e.BaseDir, Ppk.Nombre);
        Ppk.Empaquetar(Path.Combine(e.BaseDir, "datos"), ppk);
        var b = File.ReadAllBytes(ppk);
        // One flipped bit near the end must make reading fail before any file is patched.
        b[b.Length - 20] ^= 1;
        File.WriteAllBytes(ppk, b);

        e.Instalar();

        Assert.Contains(e.Registro, l => l.StartsWith("Falló la lectura de datos.ppk ("));
        Assert.DoesNotContain(e.Registro, l => l.StartsWith("Parcheando"));
        Assert.Equal(e.Original, File.ReadAllBytes(e.Cpk));
    }

    [Fact]
    public void Instalar_LlevaLoQueNoCabeAlHuecoDeLosNoUsados_YSinSitioLoDeshaceTodo()
    {
        using var e = new Escenario(
            ("wrd_script/001/a.stx", Texto("a", 100)),
            ("c.dat", Texto("c", 100)),
            ("wrd_script/004/x.stx", Texto("x", 5000)),
            ("game_resident/game_resident_ZH.spc", Texto("z", 3000)));
        // 8000 bytes: no caben en el sitio de a.stx (2048) ni en un solo hueco
        // de los no usados (6144 y 4096), sí en los dos juntos.
        e.Datos(("wrd_script/001/a.stx", Texto("A", 8000)), ("c.dat", Texto("C", 100)));

        e.Instalar();

        Assert.Contains("Traducción instalada. Ya puedes jugar desde Steam.", e.Registro);
        Assert.Equal(Texto("A", 8000), Leer(e.Cpk, "wrd_script/001/a.stx"));
        Assert.Equal(Texto("C", 100), Leer(e.Cpk, "c.dat"));
        Assert.Equal(e.Original.Length, new FileInfo(e.Cpk).Length);
        e.Desinstalar();
        Assert.Equal(e.Original, File.ReadAllBytes(e.Cpk));

        // 20000 bytes exceed even 2048 + 6144 + 4096 = 12288, so the install must fail and be
        // rolled back.
        e.Datos(("wrd_script/001/a.stx", Texto("A", 20000)), ("c.dat", Texto("C", 100)));
        e.Instalar();

        Assert.Contains("Falló el parcheo de demo.cpk (no hay espacio libre para wrd_script/001/a.stx). Restaurando...", e.Registro);
        Assert.Contains("Restaurado. El juego queda como estaba.", e.Registro);
        Assert.Equal(e.Original, File.ReadAllBytes(e.Cpk));
    }

    [Fact]
    public void Instalar_ConDeltas_MasLargoYMasCorto_YDesinstalarDejaElCpkIdentico()
    {
        using var e = new Escenario(Juego);
        // a.stx grows from 220 to 600 bytes. b.dat shrinks from 400 to 50 bytes and reads back
        // zero-padded to 400.
        byte[] a = Texto("original a ", 20), nuevoA = Texto("delta a ", 75), b = Texto("bbbb", 100), nuevoB = Texto("bb", 25);
        e.Datos(("wrd_script/001/a.stx.pgdelta", Delta(a, nuevoA)), ("wrd_script/001/a.stx.pgdelta-inv", Delta(nuevoA, a)),
                ("b.dat.pgdelta", Delta(b, nuevoB)), ("b.dat.pgdelta-inv", Delta(nuevoB, b)));

        e.Instalar();

        Assert.Contains("  demo.cpk: 2 archivos traducidos.", e.Registro);
        Assert.Equal(nuevoA, Leer(e.Cpk, "wrd_script/001/a.stx"));
        Assert.Equal(ConCeros(nuevoB, 400), Leer(e.Cpk, "b.dat"));
        // «Verificar integridad» en Steam devuelve el CPK original; se vuelve a instalar.
        File.WriteAllBytes(e.Cpk, e.Original);
        e.Instalar();
        Assert.Equal(nuevoA, Leer(e.Cpk, "wrd_script/001/a.stx"));
        e.Desinstalar();
        Assert.Equal(e.Original, File.ReadAllBytes(e.Cpk));
    }

    [Fact]
    public void Instalar_ConUnDeltaDeOtroOriginal_FallaYDejaElCpkComoEstaba()
    {
        using var e = new Escenario(Juego);
        // This delta was made from other bytes, so its origin hash does not match a.stx.
        e.Datos(("b.dat", Texto("B", 10)), ("wrd_script/001/a.stx.pgdelta", Delta(Texto("otra versión"), Texto("delta a"))));

        e.Instalar();

        Assert.Contains(e.Registro, l => l.StartsWith("Falló el parcheo de demo.cpk (wrd_script/001/a.stx no coincide con el original;"));
        Assert.Equal(e.Original, File.ReadAllBytes(e.Cpk));
    }

    [Fact]
    public void NormalizarJuego_AceptaElExeLaCarpetaYDataWin_YRechazaOtraCarpeta()
    {
        using var e = new Escenario(Juego);
        // A quoted path to the exe is accepted too.
        Assert.Equal(e.Juego, Motor.NormalizarJuego("\"" + Path.Combine(e.Juego, "Dangan3Win.exe") + "\""));
        Assert.Equal(e.Juego, Motor.NormalizarJuego(e.Juego));
        Assert.Equal(e.Juego, Motor.NormalizarJuego(Path.Combine(e.Juego, "data", "win")));
        Assert.Null(Motor.NormalizarJuego(e.BaseDir));
    }
}
