/*
 * Runs an async task again and again, waiting one second after each success or failure, and stops
 * only when the task throws OperationCanceledException.
 */
namespace Ixtalor.YamlEngine.Helpers;

/// <summary>
/// Помощник для повторного выполнения задачи в случае неудачи
/// </summary>
internal class RetryHelper
{
    public static async Task Start(Func<Task> task, Action<Exception>? onError = null)
    {
        while (true)
        {
            try
            {
                await task();
                await Task.Delay(1000);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception e)
            {
                // Any other exception goes to the optional callback, and the loop keeps going.
                onError?.Invoke(e);
                await Task.Delay(1000);
            }
        }
    }
}
