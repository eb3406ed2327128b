using System;
using System.Threading.Tasks;
using Terminal.Sdk.Models;

namespace Terminal.Sdk.Interfaces
{
    /// <summary>
    /// Handlers can be registered at any time, but they only receive messages after the background
    /// connect in the implementation succeeds. The two async methods report back over HTTP and
    /// throw when the server answers with a non-success status.
    /// </summary>
    public interface ITerminalService
    {
        /// <summary>
        /// Подписка на обновление конфигурации
        /// </summary>
        /// <param name="handler">Callback-обработчик входящего сообщения</param>
        void OnConfigUpdated<TConfig>(Action<TConfig> handler) 
            where TConfig : class;
        
        /// <summary>
        /// Подписка на создание задачи
        /// </summary>
        /// <param name="methodName">Имя метода</param>
        /// <param name="handler">Callback-обработчик входящего сообщения</param>
        /// <typeparam name="TPayload">Класс описывает входящие данные от подключия</typeparam>
        void OnTaskCreated<TPayload>(string methodName, Action<TerminalTask<TPayload>> handler) 
            where TPayload : class;
        
        /// <summary>
        /// Отмечает задачу как выполняемую
        /// </summary>
        /// <param name="taskId">Идентификатор задачи</param>
        /// <param name="terminalTaskStatus">Статус завершения задачи</param>
        /// <param name="result">Результат выполнения</param>
        Task TaskCompleteAsync<TResult>(Guid taskId, TerminalTaskStatus terminalTaskStatus, TResult result)
            where TResult : class;

        /// <summary>
        /// Обновляет конфигурацию компонента
        /// </summary>
        /// <param name="config">Данные с конфигурацией</param>
        /// <typeparam name="TConfig"></typeparam>
        Task UpdateConfigAsync<TConfig>(TConfig config)
            where TConfig : class;
    }
}
