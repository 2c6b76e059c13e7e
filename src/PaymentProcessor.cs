/*
 * Runs PayKeeper SBP payments and refunds behind the front-office payment processor interface. A
 * payment goes through Pay or straight into PaySilently. Depending on settings, PaySilently shows
 * an SBP QR code, activates an active tag, or creates a plain invoice, then polls PayKeeper once a
 * second. Polling ends when Cancel finishes the flow with a received payment or a cancellation, or
 * when an exception fails it; a restart begins a new attempt. Order data read through StorageData
 * decides whether silent payment is offered, whether Pay skips the flow, and which sum
 * OnPaymentAdded writes into the payment item. Refunds go through Return, which lets the cashier
 * retry, return the order only locally, or cancel.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.PayKeeperSbp.Models;
using Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper;
using Brarovo.Front.Api.PayKeeperSbp.Properties;
using Brarovo.Front.Api.UI;
using System.Windows;
using System.Diagnostics;
using System.Threading;
using System.IO;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.PayKeeperSbp
{
    public partial class PaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Shared by every instance and used for invoices, QR codes, active-tag activations and
        /// status polling; refunds in Return go through the plugin's own client instead.
        /// </summary>
        public static PayKeeperApiClient PayKeeperClient = new PayKeeperApiClient();

        /// <summary>
        /// Static flag read once per polling second in every PaySilently flow. True ends the flow,
        /// as a completed payment if the last status shows money received, otherwise as a
        /// cancellation. Each flow resets it to false before polling, so a value left from an
        /// earlier payment does not end the next one at once.
        /// </summary>
        public static bool Cancel { get; set; }

        public string PaymentSystemKey
        {
            get { return "PayKeeperSbp"; }
        }

        public string PaymentSystemName
        {
            get { return "PayKeeperSbp"; }
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            PluginContext.Log.Info("CanPaySilently");
            // Silent payment is refused while an order payment screen is open and for any order
            // with no stored PayKeeper data; a null orderId is looked up as Guid.Empty.
            if (PayKeeperSbpPlugin.CurrentScreen is IOrderPayScreen
                || StorageData.GetData(orderId.GetValueOrDefault()) == null)
            {
                return false;
            }
            else
            {
                PluginContext.Log.Info("TRUE");
                return true;
            }
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Emergency cancellation does nothing here, so no PayKeeper refund is made on this path.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Three passes are made in all. An EntityModifiedException in a pass is swallowed and
            // followed by a 100 ms pause before the next pass, while any other exception leaves
            // the method.
            int i = 0;
            while (i < 3)
            {
                try
                {
                    PluginContext.Log.Info("OnPaymentAdded");
                    var paykeeperData = StorageData.GetData(order.Id);
                    // With no stored data the item gets the order's result sum, otherwise the
                    // stored sum. In both cases the change is authorized by the user found for the
                    // PIN in settings, and the order is read again by id instead of using the
                    // order passed in.
                    if (paykeeperData == null)
                    {
                        PluginContext.Log.Info(paymentItem.Type.Name);
                        operationService.ChangePaymentItemSum(order.ResultSum, 0, order.ResultSum, paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.AuthenticateByPin(Settings.Default.iikoUserPin));
                    }
                    else
                    {
                        PluginContext.Log.Info(paymentItem.Type.Name);
                        operationService.ChangePaymentItemSum(paykeeperData.sum, 0, order.ResultSum, paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.AuthenticateByPin(Settings.Default.iikoUserPin));

                    }
                }
                catch (EntityModifiedException)
                {
                    Thread.Sleep(100);
                }
                i++;
            }
        }


        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }


        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("Pay");
            // An order whose stored status is already PAID is only logged: no QR, activation or
            // invoice is created and nothing is polled. Otherwise the silent flow runs with the
            // same order, sum and printer.
            var paykeeperData = StorageData.GetData(order.Id);
            if (paykeeperData != null && paykeeperData.status == OrderStatusEnum.PAID)
            {
                PluginContext.Log.Info("Pay PAID");
            }
            else
            {
                PaySilently(sum, order, paymentItem, transactionId, pointOfSale, cashier, printer, context);
            }
        }

        /// <summary>
        /// Creates a PayKeeper invoice valid for one hour, asks for an SBP QR code for its URL,
        /// shows the code with the sum and, when printOnReceiptPrinter is set, prints it as a slip.
        /// The out parameters hand the QR response and error text back to the polling loop, and on
        /// return response is null, so any earlier status is cleared. A QR request that reports an
        /// error or returns a payment_id below 1 throws PaymentActionFailedException.
        /// </summary>
        private void CreateAndShowQr(decimal sum, IOrder order, Guid transactionId, IReceiptPrinter printer, out QrCreateResponse qrCreateResponse, out string error, out PaymentStateResponse response)
        {
            PluginContext.Log.Info("CreateAndShowQr");
            var invoice = PayKeeperClient.CreateInvoice(order, sum, DateTime.Now.AddHours(1));
            long invoice_id = (long)invoice["invoice_id"];
            string invoice_url = invoice["invoice_url"]?.ToString();
            // Query parameters for the QR request: the default SBP payment system and a JSON
            // reply.
            Dictionary<string, object> param = new Dictionary<string, object>
            {
                { "pstype", "sbp_default" },
                { "returnFormat", "json" }
            };
            qrCreateResponse = PayKeeperClient.GetQrCode(invoice_url, param, out error);
            if (!string.IsNullOrEmpty(error))
                throw new PaymentActionFailedException(error, false);
            if (qrCreateResponse.payment_id < 1)
                throw new PaymentActionFailedException("Ошибка", false);

            // Clears Cancel for the new QR so an earlier cancel cannot end polling for it; the QR
            // restart path in PaySilently relies on this, since it does not reset Cancel itself.
            Cancel = false;
            response = null;

            //Показ QR кода
            var elemQrCode = CreateXElementQR(qrCreateResponse);
            // The slip document is built before the print check, but it is only logged and printed
            // when printOnReceiptPrinter is set; the on-screen code uses the link alone.
            Helper.Show(qrCreateResponse.qr_link, sum);

            // если Через принтер чеков
            if (!Properties.Settings.Default.printOnReceiptPrinter)
                return;
            PluginContext.Log.Info("Print receipt: " + JsonConvert.SerializeObject(elemQrCode));
            printer.Print(new ReceiptSlip { Doc = elemQrCode });
        }

        /// <summary>
        /// Builds a receipt document: a centered block with the configured text before the code, a
        /// qrcode element holding qr_link with size and correction attributes from settings, and
        /// the configured text after it. The names of the before and after elements come from the
        /// qrSizeBefore and qrSizeAfter settings, so those settings must hold valid XML names, or
        /// XElement construction throws.
        /// </summary>
        private static System.Xml.Linq.XElement CreateXElementQR(QrCreateResponse qrCreateResponse)
        {
            return new System.Xml.Linq.XElement("doc",
                                                new System.Xml.Linq.XElement("center",
                                                                             new System.Xml.Linq.XElement(Settings.Default.qrSizeBefore,
                                                                                                          Settings.Default.qrTextBefore),
                                                                             new System.Xml.Linq.XElement("qrcode",
                                                                                                          new System.Xml.Linq.XAttribute("size", Settings.Default.qrSize),
                                                                                                          new System.Xml.Linq.XAttribute("correction", Settings.Default.qrCorrection),
                                                                                                          qrCreateResponse.qr_link),
                                                                                                          new System.Xml.Linq.XElement(Settings.Default.qrSizeAfter,
                                                                                                                                       Settings.Default.qrTextAfter)
                                                                                                                                       ));
        }

        /// <summary>
        /// Runs at most one of three payment flows, checked in this order: QR on the customer
        /// screen, active tag, then a plain invoice for kassa3in1. Each flow loops until it returns
        /// or throws, so once an earlier flag is set a later flow never runs. With
        /// qrPrintInPrecheck set, or none of the three flags set, the method returns at once
        /// without error and without contacting PayKeeper.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            if (Properties.Settings.Default.qrPrintInPrecheck)
            {
                return;
            }
            if (Properties.Settings.Default.qrOnCustomerScreen)
            {

                // Created and used only on the dispatcher thread; the finally block closes it
                // however the flow ends.
                WaitWindow wait_window = null;
                try
                {
                    // Set to true by the wait window's callback when a new QR is requested; the
                    // polling loop reads it once per second.
                    bool restart = false;
                    PluginContext.Log.Info(string.Format("Pay order={0}, sum={1}, transactionId={2}", order.Number, sum, transactionId));

                    // The first QR is created before any window opens, so a failure here throws
                    // with nothing for finally to close.
                    CreateAndShowQr(sum, order, Guid.NewGuid(), printer, out QrCreateResponse qrCreateResponse, out string error, out PaymentStateResponse response);
                    // Window work goes through Dispatcher.Invoke, which blocks until the action
                    // has run on the WPF thread, because this thread sleeps between polls.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wait_window?.Close();
                        wait_window = new WaitWindow(() => { restart = true; });
                        wait_window.Show();
                    });

                    restart = false;
                    // The stopwatch limits polling to qrTimeout. Once it stops, the loop keeps
                    // sleeping and checking Cancel and restart but no longer asks PayKeeper for
                    // status.
                    Stopwatch watch = new Stopwatch();
                    watch.Start();


                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wait_window?.StartWaiting();
                    });
                    // The outer loop has no exit of its own: each pass of the inner loop polls
                    // once, and leaving the inner loop means a restart with a new QR.
                    while (true)
                    {
                        do
                        {

                            Thread.Sleep(1000);

                            // Example with a 60-second qrTimeout: at most about sixty one-second
                            // passes query status, the first pass past 60 seconds stops the watch,
                            // and later passes only check Cancel and restart.
                            if (watch.IsRunning && watch.Elapsed < Settings.Default.qrTimeout)
                            {
                                // A non-empty error shows an error screen but does not stop
                                // polling; a non-null response is still examined after it.
                                response = PayKeeperClient.GetPaymentStatus(qrCreateResponse.payment_id, out error);

                                if (!string.IsNullOrEmpty(error))
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        wait_window?.ShowErrorScreen("Ошибка оплаты", error);
                                    });

                                if (response != null)
                                {
                                    PluginContext.Log.Info(response.status);
                                    // stuck, success and obtained all count as money received. The
                                    // success screen is shown and the watch stopped, so polling
                                    // ends but the last response is kept for the cancel check.
                                    // created and pending mean still waiting; any other status
                                    // shows a retry message and polling goes on.
                                    if (response.status == "stuck" || response.status == "success" || response.status == "obtained")
                                    {

                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            wait_window?.ShowSuccessScreen("Платеж на сумму", $"{sum} ₽ получен");
                                        });
                                        watch.Stop();
                                    }
                                    else if (response.status != "created" && response.status != "pending")
                                    {
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            wait_window?.ShowErrorScreen("Ошибка оплаты", "Оплата не прошла, повторите оплату или попробуйте позже");
                                        });
                                    }
                                }
                            }
                            else if (watch.IsRunning && watch.Elapsed > Settings.Default.qrTimeout)
                            {
                                // Stopping here leaves response at its last value, which the
                                // cancel check below still uses.
                                watch.Stop();
                            }
                            // On cancel, a last status that counts as money received ends the
                            // payment normally. That status is kept as rollback data and written
                            // to <orderId>.json in the plugin storage folder. With no response, or
                            // one still waiting or failed, the payment is cancelled.
                            if (Cancel)
                            {
                                if (response != null && (response.status == "stuck" || response.status == "success" || response.status == "obtained"))
                                {
                                    context.SetRollbackData(response);
                                    File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), order.Id.ToString() + ".json"), JsonConvert.SerializeObject(response));
                                    return;
                                }
                                else
                                    throw new PaymentActionCancelledException();
                            }
                        } while (!restart);

                        // Restart: a new invoice and QR replace the old ones, CreateAndShowQr
                        // resets Cancel and response, and the timeout starts again from zero.
                        restart = false;
                        PluginContext.Log.Info("Restart operation");
                        CreateAndShowQr(sum, order, transactionId, printer, out qrCreateResponse, out error, out response);

                        watch.Restart();

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            wait_window?.StartWaiting();
                        });
                    }
                }
                catch (PaymentActionFailedException ex)
                {
                    PluginContext.Log.Error(ex.Message);
                    throw;
                }
                catch (PaymentActionCancelledException ex)
                {
                    PluginContext.Log.Error(ex.Message ?? "Операция отменена");
                    throw;
                }
                catch (Exception ex)
                {
                    // Known payment exceptions above are logged and rethrown unchanged; any other
                    // exception is logged with its stack trace and rethrown as
                    // PaymentActionFailedException carrying only its message.
                    PluginContext.Log.Error(ex.ToString());
                    throw new PaymentActionFailedException(ex.Message, false);
                }
                finally
                {
                    // Runs on every exit: return after payment, cancellation, failed restart or
                    // error.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wait_window?.Close();
                    });
                    PluginContext.Log.Info("Finally pay");
                }
            }

            if (Properties.Settings.Default.activeTag)
            {

                // Active-tag flow: PayKeeper creates an activation valid for five minutes and its
                // payment_id is polled as in the QR flow, with a WaitWindowActionTag window and no
                // QR shown or printed.
                WaitWindowActionTag wait_window = null;
                try
                {
                    bool restart = false;
                    PluginContext.Log.Info(string.Format("Pay order={0}, sum={1}, transactionId={2}", order.Number, sum, transactionId));
                    long payment_id = 0;
                    PaymentStateResponse response = null;

                    // Reset here because this flow has no CreateAndShowQr to do it.
                    Cancel = false;

                    // Создание активации
                    var activation = PayKeeperClient.ActivationActiveTag(order, sum, DateTime.Now.AddMinutes(5), out string error);
                    // A null activation fails the payment with the client's error text, or a
                    // generic text when that is null.
                    if (activation == null)
                    {
                        throw new PaymentActionFailedException("Ошибка активации: " + (error ?? "Неизвестная ошибка"), false);
                    }
                    payment_id = (long)activation["payment_id"];

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wait_window?.Close();
                        wait_window = new WaitWindowActionTag(() => { restart = true; });
                        wait_window.Show();
                    });

                    restart = false;
                    Stopwatch watch = new Stopwatch();
                    watch.Start();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wait_window?.StartWaiting();
                    });
                    while (true)
                    {
                        do
                        {
                            Thread.Sleep(1000);
                            if (watch.IsRunning && watch.Elapsed < Settings.Default.qrTimeout)
                            {
                                response = PayKeeperClient.GetPaymentStatus(payment_id, out error);
                                if (!string.IsNullOrEmpty(error))
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        wait_window?.ShowErrorScreen("Ошибка оплаты", error);
                                    });
                                if (response != null)
                                {
                                    PluginContext.Log.Info(response.status);
                                    if (response.status == "stuck" || response.status == "success" || response.status == "obtained")
                                    {
                                        // With activeTagShowPaymentResult off, the flow sets
                                        // Cancel itself and closes the window, so the cancel check
                                        // in the same pass completes the payment at once. With it
                                        // on, the success screen stays until Cancel is set.
                                        if (Settings.Default.activeTagShowPaymentResult)
                                        {
                                            Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                wait_window?.ShowSuccessScreen("Платеж на сумму", $"{sum} ₽ получен");
                                            });
                                        }
                                        else
                                        {
                                            Cancel = true;
                                            Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                wait_window?.Close();
                                            });
                                        }
                                        watch.Stop();
                                    }
                                    else if (response.status != "created" && response.status != "pending")
                                    {
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            wait_window?.ShowErrorScreen("Ошибка оплаты", "Оплата не прошла, повторите оплату или попробуйте позже");
                                        });
                                    }
                                }
                            }
                            else if (watch.IsRunning && watch.Elapsed > Settings.Default.qrTimeout)
                                watch.Stop();

                            if (Cancel)
                            {
                                if (response != null && (response.status == "stuck" || response.status == "success" || response.status == "obtained"))
                                {
                                    context.SetRollbackData(response);
                                    File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), order.Id.ToString() + ".json"), JsonConvert.SerializeObject(response));
                                    return;
                                }
                                else
                                    throw new PaymentActionCancelledException();
                            }

                        } while (!restart);

                        // Restart: response and Cancel are cleared here, then a new five-minute
                        // activation replaces the old payment_id. A failed activation at this
                        // point fails the whole payment instead of returning to polling.
                        restart = false;
                        PluginContext.Log.Info("Restart operation");
                        response = null;
                        Cancel = false;
                        activation = PayKeeperClient.ActivationActiveTag(order, sum, DateTime.Now.AddMinutes(5), out error);
                        if (activation == null)
                        {
                            throw new PaymentActionFailedException("Ошибка активации при повторе: " + (error ?? "Неизвестная ошибка"), false);
                        }
                        payment_id = (long)activation["payment_id"];

                        watch.Restart();

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            wait_window?.StartWaiting();
                        });
                    }
                }
                catch (PaymentActionFailedException ex)
                {
                    PluginContext.Log.Error(ex.Message);
                    throw;
                }
                catch (PaymentActionCancelledException ex)
                {
                    PluginContext.Log.Error(ex.Message ?? "Операция отменена");
                    throw;
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    throw new PaymentActionFailedException(ex.Message, false);
                }
                finally
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wait_window?.Close();
                    });
                    PluginContext.Log.Info("Finally pay");
                }
            }

            if (Settings.Default.kassa3in1)
            {

                // Invoice flow: a five-minute PayKeeper invoice is created and its invoice_id
                // polled with GetInvoiceStatus. paid is the only received status, while created
                // and sent mean still waiting; no QR is shown or printed.
                WaitWindowActionTag wait_window = null;
                try
                {
                    bool restart = false;
                    PluginContext.Log.Info(string.Format("Pay order={0}, sum={1}, transactionId={2}", order.Number, sum, transactionId));
                    long invoice_id = 0;
                    InvoiceStateResponse response = null;

                    Cancel = false;
                    // Declared here because invoice creation returns no error text; only status
                    // polling fills it.
                    string error = null;
                    var invoice_response = PayKeeperClient.CreateInvoice(order, sum, DateTime.Now.AddMinutes(5));
                    invoice_id = (long)invoice_response["invoice_id"];

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wait_window?.Close();
                        wait_window = new WaitWindowActionTag(() => { restart = true; });
                        wait_window.Show();
                    });

                    restart = false;
                    Stopwatch watch = new Stopwatch();
                    watch.Start();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wait_window?.StartWaiting();
                    });
                    while (true)
                    {
                        do
                        {

                            Thread.Sleep(1000);
                            if (watch.IsRunning && watch.Elapsed < Settings.Default.qrTimeout)
                            {
                                response = PayKeeperClient.GetInvoiceStatus(invoice_id, out error);
                                if (!string.IsNullOrEmpty(error))
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        wait_window?.ShowErrorScreen("Ошибка оплаты", error);
                                    });
                                if (response != null)
                                {
                                    PluginContext.Log.Info(response.status);
                                    // Success is handled as in the active-tag flow, keyed on paid
                                    // and with invoice wording.
                                    if (response.status == "paid")
                                    {
                                        if (Settings.Default.activeTagShowPaymentResult)
                                        {
                                            Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                wait_window?.ShowSuccessScreen("Счет на сумму", $"{sum} ₽ оплачен");
                                            });
                                        }
                                        else
                                        {
                                            Cancel = true;
                                            Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                wait_window?.Close();
                                            });
                                        }
                                        watch.Stop();
                                    }
                                    else if (response.status != "created" && response.status != "sent")
                                    {
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            wait_window?.ShowErrorScreen("Ошибка оплаты", "Оплата не прошла, повторите оплату или попробуйте позже");
                                        });
                                    }
                                }
                            }
                            else if (watch.IsRunning && watch.Elapsed > Settings.Default.qrTimeout)
                                watch.Stop();

                            if (Cancel)
                            {
                                // Only a paid invoice counts as received; here the invoice status
                                // is what is stored as rollback data and written to
                                // <orderId>.json.
                                if (response != null && response.status == "paid")
                                {
                                    context.SetRollbackData(response);
                                    File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), order.Id.ToString() + ".json"), JsonConvert.SerializeObject(response));
                                    return;
                                }
                                else
                                    throw new PaymentActionCancelledException();
                            }

                        } while (!restart);

                        restart = false;

                        PluginContext.Log.Info("Restart operation");
                        // Restart clears response and Cancel, creates a new five-minute invoice
                        // and polls its id from then on.
                        response = null;
                        Cancel = false;
                        invoice_response = PayKeeperClient.CreateInvoice(order, sum, DateTime.Now.AddMinutes(5));
                        invoice_id = (long)invoice_response["invoice_id"];
                        watch.Restart();

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            wait_window?.StartWaiting();
                        });
                    }
                }
                catch (PaymentActionFailedException ex)
                {
                    PluginContext.Log.Error(ex.Message);
                    throw;
                }
                catch (PaymentActionCancelledException ex)
                {
                    PluginContext.Log.Error(ex.Message ?? "Операция отменена");
                    throw;
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    throw new PaymentActionFailedException(ex.Message, false);
                }
                finally
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wait_window?.Close();
                    });
                    PluginContext.Log.Info("Finally pay");
                }
            }
        }

        /// <summary>
        /// With no order id, no refund is attempted: the cashier is told to refund by hand in the
        /// PayKeeper account, and the method returns normally.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            if (!orderId.HasValue)
            {
                PluginContext.Log.Info("Order without id returned only in IIKO.");
                viewManager.ShowOkPopup("PayKeeperSbp", "Ошибка при возврате оплаты по заказу. Необходимо вручную произвести возврат средств в личном кабинете PayKeeper.");
            }
            else
                Return(sum, orderId.Value, viewManager);
        }

        /// <summary>
        /// Same handling as ReturnPayment.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            if (!orderId.HasValue)
            {
                PluginContext.Log.Info("Order without id returned only in IIKO.");
                viewManager.ShowOkPopup("PayKeeperSbp", "Ошибка при возврате оплаты по заказу. Необходимо вручную произвести возврат средств в личном кабинете PayKeeper.");
            }
            else
                Return(sum, orderId.Value, viewManager);
        }

        /// <summary>
        /// Refunds through the plugin's PayKeeper client, using the payment number and result sum
        /// stored for the order and the requested sum. The outer loop repeats the whole attempt
        /// while isTryAgain is true; the inner loop repeats only the refund call while status is
        /// RefundInProcess. The order is added to StornedOrders after a refund, after a No answer,
        /// and when no payment number is stored. A missing order or a Cancel answer leaves it out;
        /// Cancel throws OperationCanceledException.
        /// </summary>
        private void Return(decimal sum, Guid orderId, IViewManager viewManager)
        {
            bool? isTryAgain = false;
            do
            {
                try
                {
                    // A missing order ends the method at once with a manual-refund popup and is
                    // not added to StornedOrders.
                    var order = PluginContext.Operations.TryGetOrderById(orderId);
                    if (order == null)
                    {
                        PluginContext.Log.Info("Order is null and returned only in IIKO.");
                        viewManager.ShowOkPopup("PayKeeperSbp", "Ошибка при возврате оплаты по заказу. Необходимо вручную произвести возврат средств в личном кабинете PayKeeper.");
                        return;
                    }

                    string status = string.Empty;
                    string error = string.Empty;
                    // Both values come from data stored with the order, not from the sum being
                    // returned; the refund call receives them together with sum.
                    var orderPaymentNumber = OrderExternalDataHelper.GetOrderPaymentNumber(orderId);
                    var orderSum = OrderExternalDataHelper.GetOrderResultSum(orderId);
                    PluginContext.Log.Info(string.Format("Returning: sum {0}, payment {1}, order {2}", orderSum, orderPaymentNumber, order.Number));

                    // 0 means no PayKeeper payment number was stored, so only a popup is shown;
                    // the method then falls through and still adds the order to StornedOrders.
                    if (orderPaymentNumber == 0)
                    {
                        PluginContext.Log.Info(string.Format("Order ({0}) returned only in IIKO.", order.Number));
                        viewManager.ShowOkPopup("PayKeeperSbp", string.Format("Ошибка при возврате оплаты по заказу({0}). Необходимо вручную произвести возврат средств в личном кабинете PayKeeper.", order.Number));
                    }
                    else
                    {
                        isTryAgain = false;
                        do
                        {
                            // true means PayKeeper accepted the refund. On false with status
                            // success, there is no prompt, and because the status is not
                            // RefundInProcess the inner loop also ends.
                            if (PayKeeperSbpPlugin.PayKeeperClient.RefundOrderPayment(orderPaymentNumber, orderSum, sum, out status, out error))
                            {
                                PluginContext.Log.Info(string.Format("Payment returned successfully ({0})", order.Number));
                                // A "Yes" before this retry must not repeat the refund that
                                // has now gone through.
                                isTryAgain = false;
                                break;
                            }
                            else
                            {
                                if (status != "success")
                                {
                                    // The answer is three-way: null for Cancel, true for Yes,
                                    // false for No.
                                    isTryAgain = viewManager.ShowYesNoCancelPopup("PayKeeperSbp",
                                                      string.Format("Ошибка при возврате оплаты по заказу {0}. ", order.Number) +
                                                      $"Cтатус операции: {status}. " +
                                                      "Текст ошибки: " + error + ". " +
                                                      "Повторить попытку?" + "\n" +
                                                      "\"Да\" - повторить попытку вернуть оплату через PayKeeper;\n" +
                                                      "\"Нет\" - произвести возврат только в iiko;\n" +
                                                      "\"Отмена\" - отменить операцию возврата;");
                                    if (isTryAgain == null) // Отмена
                                    {
                                        PluginContext.Log.Warn($"Order ({order.Number}) payment is not returned.");
                                        // Thrown with this exact message so the catch below
                                        // recognises it and rethrows instead of prompting again.
                                        throw new OperationCanceledException("Операция отменена");
                                    }
                                    else if (isTryAgain == true) // Да
                                    {
                                        // Makes the loop condition hold, so continue goes straight
                                        // to another refund call with the same arguments.
                                        status = "RefundInProcess";
                                        continue;
                                    }
                                    else // Нет
                                    {
                                        viewManager.ShowOkPopup("PayKeeperSbp",
                                                                "Возврат средств через PayKeeper отменен. Необходимо вручную произвести возврат средств в личном кабинете PayKeeper.");
                                        PluginContext.Log.Warn($"Order ({order.Number}) returned only in IIKO.");
                                        // isTryAgain is false here, so after break the outer loop
                                        // also ends and the order is added to StornedOrders.
                                        break;
                                    }
                                }
                            }
                        }
                        while (status == "RefundInProcess");
                    }
                }
                catch (Exception e)
                {
                    // Recognises the cancellation thrown inside the try by its message and passes
                    // it on as a new OperationCanceledException.
                    if (e.Message == "Операция отменена")
                    {
                        throw new OperationCanceledException("Операция отменена");
                    }
                    // Any other exception, for example while reading the order or its stored data,
                    // offers the same three choices; Yes repeats the whole attempt, starting again
                    // from reading the order.
                    isTryAgain = viewManager.ShowYesNoCancelPopup("PayKeeperSbp",
                                                      $"Ошибка при возврате оплаты по заказу: {e.Message}. " +
                                                      "Повторить попытку?" + "\n" +
                                                      "\"Да\" - повторить попытку вернуть оплату через PayKeeper;\n" +
                                                      "\"Нет\" - произвести возврат только в iiko;\n" +
                                                      "\"Отмена\" - отменить операцию возврата;");
                    if (isTryAgain == null) // Отмена
                    {
                        PluginContext.Log.Warn($"Order payment is not returned.\n{e}");
                        throw new OperationCanceledException("Операция отменена");
                    }
                    else if (isTryAgain == true) // Да
                    {
                        isTryAgain = true;
                        // In a do-while, continue jumps to the condition, which holds because
                        // isTryAgain is true.
                        continue;
                    }
                    else // Нет
                    {
                        viewManager.ShowOkPopup("PayKeeperSbp",
                                                "Возврат средств через PayKeeper отменен. Необходимо вручную произвести возврат средств в личном кабинете PayKeeper.");
                        PluginContext.Log.Warn($"Order returned only in IIKO.");
                        // No ends the outer loop, and the order is still added to StornedOrders.
                        break;
                    }
                }
            }
            while (isTryAgain == true);
            PayKeeperSbpPlugin.StornedOrders.Add(orderId);
        }
    }
}
