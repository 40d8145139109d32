// Stand-in for PayPlug's integrated payment browser library (/js/1.2/form.js): only the calls the
// plugin's checkout form makes. pay() posts the typed number to this server's /pay/{id}/integrated.
namespace PayPlugApiStandIn;

public static class FormJs
{
    /// <summary>
    /// The card number field is a plain text input placed in the merchant's page and prefilled with
    /// a test number, with no expiry date or security code, whereas PayPlug's library shows its
    /// card fields in frames that PayPlug serves.
    /// </summary>
    public const string Source = """
        // Stand-in for PayPlug's integrated payment library: IntegratedPayment, cardNumber, onCompleted, pay.
        (function () {
            var script = document.currentScript;
            var base = script && script.src ? script.src.replace(/\/js\/1\.2\/form\.js.*$/, '') : '';

            function IntegratedPayment(isTestMode) {
                this.isTestMode = !!isTestMode;
                this.callbacks = [];
                this.input = null;
            }

            IntegratedPayment.prototype.cardNumber = function (container) {
                var input = document.createElement('input');
                input.type = 'text';
                input.value = '4242424242424242';
                input.setAttribute('aria-label', 'Card number');
                container.appendChild(input);
                this.input = input;
            };

            IntegratedPayment.prototype.onCompleted = function (callback) {
                this.callbacks.push(callback);
            };

            IntegratedPayment.prototype.pay = function (paymentId, scheme, options) {
                var self = this;
                fetch(base + '/pay/' + encodeURIComponent(paymentId) + '/integrated', {
                    method: 'POST',
                    headers: { 'Content-Type': 'application/json' },
                    body: JSON.stringify({
                        card_number: self.input ? self.input.value : '4242424242424242',
                        save_card: !!(options && options.save_card)
                    })
                })
                    .then(function (response) { return response.json(); })
                    .catch(function (e) { return { token: paymentId, error: { name: 'NetworkError', message: String(e) } }; })
                    .then(function (event) { self.callbacks.forEach(function (callback) { callback(event); }); });
            };

            window.Payplug = { IntegratedPayment: IntegratedPayment, Scheme: { AUTO: 'auto' } };
        })();
        """;
}
