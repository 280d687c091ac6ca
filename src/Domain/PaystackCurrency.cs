namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

/// <summary>A currency Paystack charges in, named both ways it arrives.</summary>
/// <param name="Alpha">The ISO 4217 alphabetic code Paystack is told to charge in.</param>
/// <param name="Numeric">The ISO 4217 numeric code Hostpanel holds a currency by.</param>
internal sealed record PaystackCurrency(string Alpha, string Numeric);
