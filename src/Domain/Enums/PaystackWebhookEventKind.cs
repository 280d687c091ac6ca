namespace Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

// What a webhook body means: a `charge.success` names a payment, a refund event concerns
// a refund; everything else is `Other`.
internal enum PaystackWebhookEventKind
{
    /// <summary>
    /// Other is 0, so a default value falls back to Other, unlike the status enums.
    /// </summary>
    Other = 0,
    ChargeSuccess = 1,
    RefundChanged = 2,
}
