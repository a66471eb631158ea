namespace BeldeVex.Domain;

/// <summary>Per-currency values from GLPC PR_CUR (value2 in Delphi money.cs).</summary>
public sealed class PlayerCurrencyValues
{
    private readonly Dictionary<uint, long> _amounts = [];

    public long GetAmount(uint currencyId) =>
        _amounts.TryGetValue(currencyId, out var amount) ? amount : 0L;

    public void SetAmount(uint currencyId, long amount) => _amounts[currencyId] = amount;

    public void Reset() => _amounts.Clear();
}
