/*
 * Defines the JSON shapes returned by the web-server handlers. TemplateResponce carries a status
 * and optional error text, with Result added by the generic form. OrderPaymentLimit pairs the
 * main-wallet and deposit-wallet limit replies. The two order-bearing types extend it with the
 * order itself.
 */
using Awesome.Iiko.Pos.Models;
using Newtonsoft.Json;
using RestSharp;
using Resto.Front.Api.Data.Orders;

namespace Plugin.EvbeNor.App.Handlers
{
    public class TemplateResponce
    {
        [JsonProperty(PropertyName = "ErrorMessage", NullValueHandling = NullValueHandling.Ignore)]
        public string ErrorMessage { get; set; }

        [JsonProperty(PropertyName = "Error", NullValueHandling = NullValueHandling.Ignore)]
        public string Error { get; internal set; }

        /// <summary>
        /// Defaults to Completed, so a response object built without setting Status reports
        /// success.
        /// </summary>
        [JsonProperty(PropertyName = "Status")]
        public ResponseStatus Status { get; set; } = ResponseStatus.Completed;
    }

    public class TemplateResponce<T> : TemplateResponce where T : class
    {
        /// <summary>
        /// Omitted from the JSON when null, as in error replies built from the non-generic type.
        /// </summary>
        [JsonProperty(PropertyName = "Result", NullValueHandling = NullValueHandling.Ignore)]
        public T Result { get; set; }
    }

    public class OrderToBillResult : OrderPaymentLimit
    {
        [JsonProperty(PropertyName = "Order")]
        public IOrder Order { get; set; }
    }

    public class OrderPaymentLimit
    {
        [JsonProperty(PropertyName = "PaymentLimit")]

        public TemplateResponce<PaymentLimit> PaymentLimit { get; set; }

        [JsonProperty(PropertyName = "DepositPaymentLimit")]

        public TemplateResponce<PaymentLimit> DepositPaymentLimit { get; set; }
    }

    public class BonusesSpendData : OrderPaymentLimit
    {
        /// <summary>
        /// This Order has no JsonProperty attribute, so it serializes under its property name, and
        /// Json.NET includes it even when null.
        /// </summary>
        public IOrder Order { get; set; }
    }
}
