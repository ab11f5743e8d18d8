namespace Sytara.Shared.Contracts;

/// <summary>
/// Результат импорта: сколько записей импортировано.
/// </summary>
public sealed record ImportResult(int Imported);
