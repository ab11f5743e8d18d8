using System.Collections.Generic;

namespace Sytara.Shared.Contracts;

/// <summary>Odpowiedź przy konfiguracji TOTP — sekret (do wpisania ręcznie) i adres
/// dla kodu QR, razem z gotowym obrazkiem.</summary>
public sealed record TotpSetupResponse(string Secret, string OtpAuthUri, string QrDataUri);

/// <summary>Pole z samym kodem.</summary>
public sealed record TotpCodeRequest(string Code);

/// <summary>Odpowiedź po włączeniu TOTP — kody odzyskiwania.</summary>
public sealed record TotpEnabledResponse(List<string> RecoveryCodes);
