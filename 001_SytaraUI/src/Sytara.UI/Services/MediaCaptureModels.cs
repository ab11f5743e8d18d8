namespace Sytara.UI.Services;

/// <summary>Кроссплатформенная UI-запись устройства для выбора микрофона/камеры.</summary>
public sealed record MediaDeviceInfo(string Kind, string Id, string Label);
