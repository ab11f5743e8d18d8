namespace Sytara.Shared.Contracts;

/// <summary>
/// Привязка телефона к существующему аккаунту (запрос кода и его подтверждение) и смена пароля.
/// </summary>
public sealed record LinkPhoneRequest(string Phone);

/// <summary>
/// Second step: repeats the phone from LinkPhoneRequest together with the code that was received.
/// </summary>
public sealed record LinkPhoneConfirmRequest(string Phone, string Code);

public sealed record SetPasswordRequest(
    string CurrentPassword,
    string NewPassword,
    string? Username = null);
