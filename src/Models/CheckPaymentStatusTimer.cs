/*
 * Polls PayKeeper for the state of one payment and, once it succeeds, adds the amount to the
 * order. The constructor builds a repeating timer, and Start starts it; the _isChecking flag keeps
 * each tick's query from overlapping another. A paid state adds a PayKeeper payment, stops the
 * timer and calls the received callback. Failed, cancelled, expired and refund states call the
 * error callback and stop; pending and unlisted states keep polling. Stop sets a flag that makes
 * ticks still queued do nothing.
 */
using System;
using System.Linq;
using System.Timers;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper.DTOs;
using Brarovo.Front.Api.UI;
using IDeliveryOrder = Brarovo.Front.Api.Data.Orders.IDeliveryOrder;
using IOrder = Brarovo.Front.Api.Data.Orders.IOrder;

namespace Brarovo.Front.Api.PayKeeperSbp.Models
{
    /// <summary>
    /// Таймер для проверки статуса одного платежа
    /// </summary>
    public class CheckPaymentStatusTimer
    {
        private readonly ICredentials _credentials;
        private readonly Guid _orderId;
        private readonly long _paymentId;
        private readonly System.Timers.Timer _timer;
        private readonly int _checkIntervalMs;
        /// <summary>
        /// Called with the order id and view manager after the payment has been added and the timer
        /// stopped.
        /// </summary>
        private readonly Action<Guid, IViewManager> _onPaymentReceived;
        /// <summary>
        /// Called with the order id, the view manager and a message for staff; most calls stop the
        /// timer first, but an edit-session conflict does not.
        /// </summary>
        private readonly Action<Guid, IViewManager, string> _onError;
        private volatile IOperationService _operationService;
        private volatile IViewManager _viewManager;

        /// <summary>
        /// False before Start and after Stop.
        /// </summary>
        public bool IsActive => _timer?.Enabled ?? false;

        /// <summary>
        /// 1 while a check is running; set by an atomic test-and-set, so a tick that finds it set
        /// is skipped.
        /// </summary>
        private int _isChecking = 0;
        private volatile bool _stopRequested = false;

        public CheckPaymentStatusTimer(
            Guid orderId, 
            long paymentId,
            IOperationService os,
            IViewManager vm,
            int checkIntervalSeconds, 
            Action<Guid, IViewManager> onPaymentReceived,
            Action<Guid, IViewManager, string> onError)
        {
            _orderId = orderId;
            _paymentId = paymentId;
            // Credentials come from the configured PIN at construction and are used for every
            // payment this timer adds.
            _credentials = PluginContext.Operations.AuthenticateByPin(Settings.Default.iikoUserPin);
            _operationService = os;
            _viewManager = vm;
            // The interval is given in seconds, so 5 becomes 5000 ms; the timer does not run until
            // Start is called.
            _checkIntervalMs = checkIntervalSeconds * 1000;
            _onPaymentReceived = onPaymentReceived;
            _onError = onError;
            
            _timer = new System.Timers.Timer(_checkIntervalMs);
            _timer.Elapsed += OnTimerElapsed;
            _timer.AutoReset = true;
        }

        public void Start()
        {
            // Start on a running timer does nothing; after Stop it clears the stop flag, so the
            // timer can run again.
            if (_timer.Enabled) return;

            PluginContext.Log.Info($"Starting single payment check timer for order {_orderId}, payment {_paymentId}");
            _stopRequested = false;
            _timer.Start();
        }

        public void Stop()
        {
            // The flag is set before stopping, so a tick already queued on the thread pool returns
            // at once instead of checking again.
            _stopRequested = true; 
            _timer.Stop();
            PluginContext.Log.Info($"Stopped single order check timer for order {_orderId}");
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Skips the tick after Stop, or while a previous check still runs; the check flag is
            // cleared in finally.
            if (_stopRequested || System.Threading.Interlocked.CompareExchange(ref _isChecking, 1, 0) != 0) return;
            
            try
            {
                CheckOrderStatus();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error checking order {_orderId} status: {ex}");
            }
            finally
            {
                _isChecking = 0;
            }
        }

        private void CheckOrderStatus()
        {
            try
            {
                // Queries a list holding one payment id; only the first result is used.
                var checkResult = PayKeeperSbpPlugin.PayKeeperClient.GetPaymentsStatus(new System.Collections.Generic.List<long> { _paymentId });
                if (checkResult == null || checkResult.Count == 0)
                {
                    PluginContext.Log.Warn($"Payment {_paymentId} not found in PayKeeper");
                    // A payment that is not found does not stop the timer; the next tick asks
                    // again.
                    return;
                }

                var payment = checkResult.First();
                PluginContext.Log.Info($"Order {_orderId}, payment {_paymentId} status: {payment.State}");

                switch (payment.State)
                {
                    case "paid":
                    case "obtained":
                    case "success":
                    case "stuck":
                        ProcessSuccessfulPayment(payment);
                        break;
                        
                    case "failed":
                    case "canceled":
                    case "expired":
                    case "refunded":
                    case "refunding":
                    case "partially_refunded":
                        ProcessFailedPayment(payment);
                        break;
                    
                    case "created":
                    case "pending":
                    case "sent":
                        // Продолжаем проверку
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure of the status query stops polling for good and is reported through
                // the error callback.
                Stop();
                _onError?.Invoke(_orderId, _viewManager, $"Ошибка проверки статуса оплаты: {ex.Message}");
            }
        }

        private void ProcessSuccessfulPayment(Payments payment)
        {
            try
            {
                IOrder order = _operationService.TryGetOrderById(_orderId);
                if (order == null)
                {
                    Stop();
                    PluginContext.Log.Warn($"Order {_orderId} not found");
                    _onError?.Invoke(_orderId, _viewManager, $"Заказ {_orderId} не найден");
                    return;
                }

                // Delivery orders take a preliminary payment and other orders a regular one, both
                // of the PayKeeper type and for the full payment amount.
                if (order is IDeliveryOrder preliminaryOrder)
                {
                    _operationService.AddPreliminaryPaymentItem(
                        payment.Amount, additionalData: null, PayKeeperSbpPlugin.PayKeeperPaymentType,
                        preliminaryOrder, _credentials);
                }
                else
                {
                    _operationService.AddPaymentItem(
                        payment.Amount, additionalData: null, PayKeeperSbpPlugin.PayKeeperPaymentType,
                        order, _credentials);
                }
                
                PluginContext.Log.Info($"Payment {payment.Amount} added to order {order.Number}");
                
                Stop();
                
                _onPaymentReceived?.Invoke(_orderId, _viewManager);
            }
            catch (Exception ex)
            {
                // An edit-session conflict keeps the timer running, so the next tick asks
                // PayKeeper again and retries the add; any other error stops polling.
                if (ex.Message.Contains("One or more objects used in edit session are already in use"))
                {
                    PluginContext.Log.Error($"Error processing payment {_paymentId} for order {_orderId}: {ex.Message}");
                    _onError?.Invoke(_orderId, _viewManager, $"Платёж {_paymentId} получен. Выйдите из заказа для добавления оплаты!");
                }
                else
                {
                    Stop();

                    PluginContext.Log.Error($"Error processing payment for order {_orderId}: {ex}");
                    _onError?.Invoke(_orderId, _viewManager, $"Ошибка добавления оплаты: {ex.Message}");
                }
            }
        }

        private void ProcessFailedPayment(Payments payment)
        {
            PluginContext.Log.Info($"Payment failed for order {_orderId},  {_paymentId}");
            // The error callback runs before the timer stops.
            _onError?.Invoke(_orderId, _viewManager, "Оплата отменена или не состоялась");
            Stop();
        }
    }
}
