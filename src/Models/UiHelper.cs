/*
 * Wraps UI calls made through TryExecuteUiOperation so no failure reaches the caller.
 * NotSupportedException and OperationCanceledException become warnings, and any other exception is
 * logged as an error. The popup methods then also pass their message to AddErrorMessage;
 * navigation and progress bar updates only log. ShowErrorPopupSafe is ShowOkPopupSafe with a fixed
 * title.
 */
using System;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.PayKeeperSbp.Models
{
    public static class UiHelper
    {
        /// <summary>
        /// Безопасный вывод popup-а: если интерфейс не даёт выполнить пользовательские операции,
        /// то только логируем; при любых других ошибках UI — логируем и выводим сообщение об ошибке.
        /// </summary>
        public static void ShowOkPopupSafe(string title, string message, string okBtnText = "OK")
        {
            try
            {
                PluginContext.Operations.TryExecuteUiOperation(vm => { vm.ShowOkPopup(title, message, okBtnText); });
            }
            catch (NotSupportedException)
            {
                // The UI not accepting the operation is expected, so it is only a warning, and no
                // fallback message is added.
                PluginContext.Log.Warn($"Cannot show popup '{title}': UI operation not supported");
            }
            catch (OperationCanceledException)
            {
                PluginContext.Log.Warn($"Cannot show popup '{title}': operation canceled by navigation");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Cannot show popup '{title}': {ex}");
                // Only an unexpected failure hands the popup text to AddErrorMessage.
                PluginContext.Operations.AddErrorMessage(message, "PayKeeperSbp");
            }
        }

        /// <summary>
        /// Безопасный вывод popup-а с возвратом результата.
        /// При сбоях возвращает defaultValue (например false => пользователь не подтвердил отмену).
        /// </summary>
        public static bool ShowOkCancelPopupSafe(string title, string message,
            string okBtnText = "OK", string cancelBtnText = "Отмена", bool defaultValue = false)
        {
            try
            {
                // result is set inside the delegate, so it holds the button choice only when the
                // popup ran; it starts false.
                bool result = false;
                PluginContext.Operations.TryExecuteUiOperation(vm =>
                {
                    result = vm.ShowOkCancelPopup(title, message, okBtnText, cancelBtnText);
                });
                return result;
            }
            catch (NotSupportedException)
            {
                PluginContext.Log.Warn($"Cannot show OkCancel popup '{title}': UI operation not supported");
                // Every failure path returns defaultValue rather than result.
                return defaultValue;
            }
            catch (OperationCanceledException)
            {
                PluginContext.Log.Warn($"Cannot show OkCancel popup '{title}': operation canceled by navigation");
                return defaultValue;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Cannot show OkCancel popup '{title}': {ex}");
                // As in ShowOkPopupSafe, only an unexpected failure hands the text to
                // AddErrorMessage.
                PluginContext.Operations.AddErrorMessage(message, "PayKeeperSbp");
                return defaultValue;
            }
        }

        public static void ShowErrorPopupSafe(string message)
            => ShowOkPopupSafe("Ошибка", message, "OK");

        /// <summary>
        /// Navigation failures are only logged, with no message added for the user.
        /// </summary>
        internal static void NavigateToOrderAfterOperationSafe(Data.Orders.IOrder order)
        {
            try
            {
                PluginContext.Operations.TryExecuteUiOperation(vm => { vm.NavigateToOrderAfterOperation(order); });
            }
            catch (NotSupportedException)
            {
                PluginContext.Log.Warn("Cannot navigate to order after operation: UI operation not supported");
            }
            catch (OperationCanceledException)
            {
                PluginContext.Log.Warn("Cannot navigate to order after operation: operation canceled by navigation");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Cannot navigate to order after operation: {ex}");
            }
        }

        /// <summary>
        /// Same pattern for the progress bar text: every failure is only logged.
        /// </summary>
        internal static void ChangeProgressBarMessageSafe(string message)
        {
            try
            {
                PluginContext.Operations.TryExecuteUiOperation(vm => { vm.ChangeProgressBarMessage(message); });
            }
            catch (NotSupportedException)
            {
                PluginContext.Log.Warn("Cannot change progressbar message: UI operation not supported");
            }
            catch (OperationCanceledException)
            {
                PluginContext.Log.Warn("Cannot change progressbar message: operation canceled by navigation");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Cannot change progressbar message: {ex}");
            }
        }
    }
}
