/*
 * Keeps the reply counts for lobby chat threads and the state of the one open thread, using
 * coroutines that post forms to chatThreads.php. A generation counter is raised on every Open and
 * Close. Each request keeps the generation it started with, and Send drops an answer whose
 * generation is out of date, so a late reply can't fill a thread that was closed or switched
 * meanwhile. The page reads View, RootJson, RepliesJson and Error after onChanged. A successful
 * load also writes the open thread's count into the table that RefreshSummaries replaces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
using Zalritor.UI.Chat;

namespace Zalritor.UI
{
    /// <summary>
    /// Reply threads on lobby chat messages (chatThreads.php beside chat.php): the reply count of every
    /// thread, and the one thread the player has open — its root, replies and state for the page
    /// (<see cref="View"/>: "closed", "loading", "open" or "error").
    /// </summary>
    public class LobbyChatThreads
    {
        private const string Closed = "closed";
        private const string Loading = "loading";
        private const string Opened = "open";
        private const string Failed = "error";

        /// <summary>
        /// Thread root id to reply count. Any root missing from the table counts as 0.
        /// </summary>
        private readonly Dictionary<long, int> _replyCounts = new Dictionary<long, int>();
        private long _rootId;
        /// <summary>
        /// Marks which request is current. Only answers carrying the present value are applied.
        /// </summary>
        private int _generation;

        /// <summary>
        /// Field names must match the server's JSON keys, because JsonUtility maps keys to fields
        /// by name.
        /// </summary>
        [Serializable]
        private class SummaryReply
        {
            public ThreadSummary[] threads;
        }

        [Serializable]
        private class ThreadSummary
        {
            public long rootId;
            public int replies;
        }

        [Serializable]
        private class ThreadReply
        {
            public bool ok;
            public string error;
            public ReplyRow[] replies;
        }

        [Serializable]
        private class ReplyRow
        {
            public long id;
            public string login;
            public string nickname;
            public string msg;
            public string created;
        }

        public string View { get; private set; } = Closed;
        public string RootJson { get; private set; } = "null";
        public string RepliesJson { get; private set; } = "[]";
        public string Error { get; private set; } = "";

        private static string Endpoint => phpLogin.phpChatPath + "chatThreads.php";

        public int ReplyCount(long id)
        {
            return _replyCounts.TryGetValue(id, out int count) ? count : 0;
        }

        public void Clear()
        {
            _replyCounts.Clear();
            Close();
        }

        public void Close()
        {
            // Raising the counter makes any request still in flight for the old thread stale.
            _generation++;
            _rootId = 0;
            View = Closed;
            RootJson = "null";
            RepliesJson = "[]";
            Error = "";
        }

        /// <summary>Refreshes every thread's reply count; calls <paramref name="onChanged"/> when one changed.</summary>
        public IEnumerator RefreshSummaries(Action onChanged)
        {
            using (UnityWebRequest request = UnityWebRequest.Post(Endpoint, NewForm("summaries")))
            {
                yield return request.SendWebRequest();
                // A failed request leaves the counts as they were and doesn't call onChanged.
                if (request.result != UnityWebRequest.Result.Success) yield break;
                SummaryReply reply = Read<SummaryReply>(request.downloadHandler.text);
                if (reply == null) yield break;
                var counts = new Dictionary<long, int>();
                foreach (ThreadSummary summary in reply.threads)
                    if (summary != null && summary.replies > 0) counts[summary.rootId] = summary.replies;
                // A different size or any differing value counts as a change. For example, stored
                // {5:2} against {5:2, 9:1} differs in size, so the table is replaced and onChanged
                // runs once.
                bool changed = counts.Count != _replyCounts.Count;
                foreach (var pair in counts)
                    changed |= ReplyCount(pair.Key) != pair.Value;
                if (!changed) yield break;
                _replyCounts.Clear();
                foreach (var pair in counts) _replyCounts[pair.Key] = pair.Value;
                onChanged?.Invoke();
            }
        }

        /// <summary>Opens the thread under message <paramref name="rootId"/> (closing any other) and loads its replies.</summary>
        public IEnumerator Open(long rootId, string rootJson, Action onChanged)
        {
            // The pre-increment both makes earlier requests stale and gives this one the new
            // value.
            int generation = ++_generation;
            _rootId = rootId;
            View = Loading;
            // The page always gets valid JSON: an empty root becomes the literal null.
            RootJson = string.IsNullOrEmpty(rootJson) ? "null" : rootJson;
            RepliesJson = "[]";
            Error = "";
            WWWForm form = NewForm("open");
            form.AddField("rootId", rootId.ToString(CultureInfo.InvariantCulture));
            yield return Send(form, generation, onChanged);
        }

        /// <summary>Replies in the open thread.</summary>
        public IEnumerator Reply(string text, Action onChanged)
        {
            string clean = ChatCore.Sanitize(text);
            // An empty message after Sanitize is dropped without a request. Error is set only when
            // no thread is open, but onChanged runs in both cases so the page redraws.
            if (View != Opened || clean.Length == 0)
            {
                if (View != Opened) Error = "Open a thread to reply.";
                onChanged?.Invoke();
                yield break;
            }
            WWWForm form = NewForm("reply");
            form.AddField("rootId", _rootId.ToString(CultureInfo.InvariantCulture));
            form.AddField("msg", clean);
            // The reply uses the current generation, so switching threads before the answer
            // arrives discards it.
            yield return Send(form, _generation, onChanged);
        }

        private IEnumerator Send(WWWForm form, int generation, Action onChanged)
        {
            using (UnityWebRequest request = UnityWebRequest.Post(Endpoint, form))
            {
                yield return request.SendWebRequest();
                // Closed or switched to another thread meanwhile: the answer is stale.
                if (generation != _generation) yield break;
                ThreadReply reply = Read<ThreadReply>(request.downloadHandler.text);
                if (reply == null || !reply.ok)
                {
                    // Only a first load moves to the error view. A failed reply leaves an open
                    // thread open and shows Error instead. The message comes from the server's
                    // error if there is one, then the request's error, then the default text.
                    if (View == Loading) View = Failed;
                    Error = reply != null && !string.IsNullOrEmpty(reply.error)
                        ? reply.error
                        : request.error ?? "The thread could not be loaded.";
                }
                else
                {
                    View = Opened;
                    Error = "";
                    RepliesJson = RepliesToJson(reply.replies);
                    // After a successful load or reply, the open thread's badge matches the number
                    // of replies just received.
                    _replyCounts[_rootId] = reply.replies.Length;
                }
                onChanged?.Invoke();
            }
        }

        private static string RepliesToJson(ReplyRow[] replies)
        {
            var rows = new List<string>(replies.Length);
            foreach (ReplyRow row in replies)
            {
                if (row == null) continue;
                // A login that looks like an IP, as a guest's does, is blanked before it reaches
                // the page. Mine still compares the raw login with the chat identity.
                string login = GuestNickname.LooksLikeIp(row.login) ? "" : row.login ?? "";
                bool mine = !string.IsNullOrEmpty(row.login) && row.login == ChatLogin;
                rows.Add("{" +
                         $"\"id\":{row.id}," +
                         $"\"login\":{UiBridgeBase.EscapeJson(login)}," +
                         $"\"nickname\":{UiBridgeBase.EscapeJson(ChatCore.SafeDisplayNickname(row.nickname, row.msg, row.msg, row.login))}," +
                         $"\"message\":{UiBridgeBase.EscapeJson(row.msg ?? "")}," +
                         $"\"createdAt\":{UiBridgeBase.EscapeJson(row.created ?? "")}," +
                         $"\"mine\":{(mine ? "true" : "false")}" +
                         "}");
            }
            // If there are no rows, the result is "[]".
            return "[" + string.Join(",", rows) + "]";
        }

        /// <summary>The chat identity: the account login, or the guest's IP login.</summary>
        private static string ChatLogin =>
            phpLogin.formLogin.Length == 0 && phpLogin.loggedWithIP.Length > 0 ? phpLogin.loggedWithIP : phpLogin.formLogin;

        /// <summary>
        /// Every request names its command and carries the chat identity and nickname.
        /// </summary>
        private static WWWForm NewForm(string command)
        {
            WWWForm form = new WWWForm();
            form.AddField("command", command);
            form.AddField("formLogin", ChatLogin);
            form.AddField("formNickname", phpLogin.formNickname ?? "");
            return form;
        }

        private static T Read<T>(string json) where T : class
        {
            // JsonUtility throws ArgumentException on malformed JSON; callers treat the resulting
            // null as a failed answer.
            try { return JsonUtility.FromJson<T>(json); }
            catch (ArgumentException) { return null; }
        }
    }
}
