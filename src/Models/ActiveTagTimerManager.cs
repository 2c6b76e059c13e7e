using System;
using System.Collections.Concurrent;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.PayKeeperSbp.Models
{
    /// <summary>
    /// Менеджер для управления таймерами проверки платежей
    /// </summary>
    public class ActiveTagTimerManager
    {
        /// <summary>
        /// One timer per order id, shared by every caller in the process; ConcurrentDictionary lets
        /// stop and queries run from different threads without a lock.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, CheckPaymentStatusTimer> _activeTimers = new ConcurrentDictionary<Guid, CheckPaymentStatusTimer>();
        /// <summary>
        /// Read once when the class is first used, so a changed setting applies only after a
        /// restart.
        /// </summary>
        private static readonly int _checkInterval = Settings.Default.activeTagCheckInterval;

        /// <summary>
        /// Запускает таймер проверки платежа для заказа
        /// </summary>
        public static void StartPaymentCheck(Guid orderId, long paymentId, IOperationService os, IViewManager vm,
            Action<Guid, IViewManager> onPaymentReceived, Action<Guid, IViewManager, string> onError)
        {
            // Starts and StopAllTimers take turns, so no timer is replaced or cleared unstopped.
            lock (_activeTimers)
            {
                // Останавливаем существующий таймер для этого заказа, если он есть
                if (_activeTimers.TryGetValue(orderId, out var existingTimer))
                {
                    existingTimer.Stop();
                }

                // Создаем и запускаем новый таймер
                var timer = new CheckPaymentStatusTimer(orderId, paymentId, os, vm, _checkInterval, onPaymentReceived, onError);
                // The indexer overwrites any earlier entry, so the stopped old timer drops out of the
                // map and only the new one stays reachable.
                _activeTimers[orderId] = timer;
                timer.Start();
            }

            PluginContext.Log.Info($"Active tag timer started for order {orderId}");
        }

        /// <summary>
        /// Останавливает таймер проверки для указанного заказа
        /// </summary>
        public static void StopOrderCheck(Guid orderId)
        {
            if (_activeTimers.TryRemove(orderId, out var timer))
            {
                timer.Stop();
                PluginContext.Log.Info($"Active tag timer stopped for order {orderId}");
            }
        }

        /// <summary>
        /// Проверяет, выполняется ли проверка для указанного заказа
        /// </summary>
        public static bool IsOrderBeingChecked(Guid orderId)
        {
            // An entry alone is not enough: a timer can still be in the map after it stops itself,
            // so IsActive is checked too.
            return _activeTimers.TryGetValue(orderId, out var timer) && timer.IsActive;
        }

        /// <summary>
        /// Останавливает все активные таймеры
        /// </summary>
        public static void StopAllTimers()
        {
            // Under the same lock as StartPaymentCheck, so no timer is added during the loop and
            // cleared here without being stopped.
            lock (_activeTimers)
            {
                foreach (var timer in _activeTimers.Values)
                {
                    timer.Stop();
                }
                _activeTimers.Clear();
            }
        }
    }
}
