/*
 * Hashes a string's UTF-8 bytes with SHA-256 and returns 64 uppercase hexadecimal characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SytaRio.Services.SystemDiagnostics.Utilities;

internal static class HashHelper
{
    public static string ComputeSha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
