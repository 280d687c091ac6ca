/*
 * Pairs a transaction reference with the authorization URL of one checkout.
 */
namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

internal sealed record PaystackCheckout(string Reference, string AuthorizationUrl);
