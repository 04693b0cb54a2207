/*
 * Declares the data service the informer depends on. It authenticates against the server, loads
 * activities and changes their status, forwards hub messages to subscribed handlers, and sends
 * queries and files. It also exposes per-user settings such as logging, postpone minutes and the
 * timer value. WebSocketChannel reads IsLogEnabled, LogPath, IsNetFramework and UserSettings from
 * it, passes it each parsed hub message, and calls Reconnect after repeated socket failures.
 */
using Informer.Core.Messages;
using System;
using System.Collections.Generic;
using System.IO;

namespace Informer.Core
{
    /// <summary>
    /// Сервис для работы с данными для приложения
    /// </summary>
    public interface IDataService
    {
        void TryAuth(string bpmUri, AuthType authType, string login = "", string pass = "", bool reconnect = false);

        /// <summary>
        /// Обработка сообщения от хаба
        /// </summary>
        /// <param name="message">Сообщение</param>
        void HandleWebSocketMessage(Message message);

        IList<IActivity> GetActivities();

        void ChangeStatus(Guid activityId, Guid inWork);

        /// <summary>
        /// Пользовательские настройки
        /// </summary>
        BpmUserSettings UserSettings { get; }

        /// <summary>
        /// Подписка обработчика сообщений
        /// </summary>
        /// <param name="wsMessageHandler">Обработчик сообщений</param>
        void Subscribe(IWsMessageHandler wsMessageHandler);

        SendQueryResult<string> SendFile(string url, Stream stream);

        SendQueryResult<string> SendQuery(string url, string message);
        void LogOff();

        bool IsAuth { get; }

        bool IsAdmin { get; }

        /// <summary>
        /// WebSocketChannel calls this once its own reopen attempts exceed seven without a
        /// successful open.
        /// </summary>
        void Reconnect();

        bool IsLogEnabled { get; }

        /// <summary>
        /// Chooses how WebSocketChannel talks to the hub. When true, it uses the configured URL and
        /// plain Message frames. When false, it first runs a negotiate call and then sends a JSON
        /// handshake, with frames ended by a record separator.
        /// </summary>
        bool IsNetFramework { get; }

        void PostponeNotifications(int minutes);

        int PostponeNotificationsMinutes { get; }

        int TimerValueHour { get; }

        bool IsCanLogOut { get; }

        bool IsCanMoveWindow { get; }

        string LogPath { get; }

        /// <summary>
        /// Returns whether the change succeeded; the out parameter carries the error text for the
        /// caller to show.
        /// </summary>
        bool SetSettingsLog(string logPath, bool isLogEnabled, out string error);

        void InWork(Guid activityId);

        void ShowNotificationsAgain();
    }
}
