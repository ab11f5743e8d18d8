// Stand-in for the Sytara server: TOTP second factor (Otp.NET) with recovery codes, and its QR code (QRCoder).
using System.Security.Cryptography;
using OtpNet;
using QRCoder;

namespace SytaraServer;

public static class Totp
{
    public static string NewSecret() => Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));

    public static bool Verify(string secret, string? code) =>
        code is { Length: 6 } && code.All(char.IsDigit)
        && new OtpNet.Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code, out _, new VerificationWindow(1, 1));

    /// <summary>A TOTP code, or a recovery code (used up), for an account that has the second factor on.</summary>
    public static bool Check(Account a, string? code)
    {
        if (a.TotpSecret is null || string.IsNullOrWhiteSpace(code)) return false;
        code = code.Trim();
        if (Verify(a.TotpSecret, code)) return true;
        var rc = a.RecoveryCodes.FirstOrDefault(c => string.Equals(c, code.Replace("-", ""), StringComparison.OrdinalIgnoreCase));
        return rc is not null && a.RecoveryCodes.Remove(rc);
    }

    public static List<string> NewRecoveryCodes() =>
        Enumerable.Range(0, 10).Select(_ => Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant()).ToList();

    public static string Uri(string issuer, string account, string secret) =>
        $"otpauth://totp/{System.Uri.EscapeDataString(issuer)}:{System.Uri.EscapeDataString(account)}?secret={secret}&issuer={System.Uri.EscapeDataString(issuer)}";

    public static string QrDataUri(string text) =>
        "data:image/png;base64," + Convert.ToBase64String(PngByteQRCodeHelper.GetQRCode(text, QRCodeGenerator.ECCLevel.M, 5));
}
