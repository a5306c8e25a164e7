using System;
using System.Security.Cryptography;
using System.Text;

namespace SelvaFen.Core.Storage;

/// <summary>
/// Protege/desprotege secretos en reposo usando DPAPI con scope CurrentUser.
///
/// El texto plano NUNCA se escribe en disco. DPAPI deja los bytes
/// inservibles fuera del contexto del usuario Windows que los protegió,
/// así que un atacante que robe la BD o el .json de la tarea no puede
/// reconstruir el secreto sin también ser ese usuario (y todavía necesita
/// el Entropy compilado acá).
///
/// Entropy es un literal fijo: aumenta el coste offline si alguien intenta
/// descifrar desde fuera sabiendo el algoritmo, pero no hay secreto
/// en el código que cambie algo en la práctica — si te roban la máquina completa
/// ya perdiste igual. Es "best effort" contra robo de archivos sueltos.
/// </summary>
public static class SecretProtector
{
    // Literal fijo; no es secreto en sí mismo, sólo suma una capa contra
    // descifrado off-host.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SelvaFen.Secret.v1");

    public static string Protect(string secret)
    {
        // Null or empty maps to "" without calling DPAPI, and Unprotect maps "" back to "", so
        // empty round-trips.
        if (string.IsNullOrEmpty(secret)) return "";
        var plain = Encoding.UTF8.GetBytes(secret);
        var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        // Base64 lets the binary blob live in text fields.
        return Convert.ToBase64String(cipher);
    }

    public static string Unprotect(string protectedSecret)
    {
        if (string.IsNullOrEmpty(protectedSecret)) return "";
        try
        {
            var cipher = Convert.FromBase64String(protectedSecret);
            // The Entropy here must match the one used in Protect; changing that literal makes
            // every stored value fail to decrypt and come back empty.
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException)
        {
            // Dato corrompido o distinto usuario/máquina: devolver vacío
            // para que quien lea pueda re-pedir credenciales en lugar de crashear
            // con un error criptico.
            return "";
        }
        catch (FormatException)
        {
            // Text that is not valid Base64 also becomes empty, so callers cannot tell a missing
            // secret from an unreadable one.
            return "";
        }
    }
}
