/*
 * Tracks a server-side mail task by its id and polls its status. A task is built from a response
 * holding result.task, or loaded later with LoadJson, and it keeps the folders the task affects.
 * Status replies go through one static handler. That handler clears finished ids, fetches message
 * updates on success and reloads the affected folders on failure. Polling is either one
 * asynchronous request (GetStatus) or timed synchronous checks (CheckOnTask) that share one static
 * cancellation source, which ShutDownTasks cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using QuavaVex.Jws.JsonPathDataReaders;
using QuavaVex.Util;
using Newtonsoft.Json.Linq;

namespace QuavaVex.Jws
{
    public class JwsTask
    {
        public string id { get; private set; } = "";
        /// <summary>
        /// Shared by all instances. Removals are locked because status replies can be handled on
        /// pool threads started by CheckOnTask.
        /// </summary>
        private static List<string> _taskIdList = new List<string>();
        private string[] affectedFolders;
        /// <summary>
        /// One source for all pending polls. CheckOnTask captures the current source when it
        /// starts, so replacing the source affects only later polls.
        /// </summary>
        private static CancellationTokenSource _taskCancelationSource = new CancellationTokenSource();

        public long expiryTime { get; private set; }

        public void LoadJson(JObject data)
        {
            this.id = JwsReadData.JwsTaskId(data);
            this.expiryTime = JwsReadData.JwsTaskExpirationTime(data);
        }


        public JwsTask(params string[] inAffectedFolders)
        {
            this.affectedFolders = inAffectedFolders;
        }
        public JwsTask(JObject data, params string[] inAffectedFolders)
        {
            LoadJson(data);
            this.affectedFolders = inAffectedFolders;
        }

        /// <summary>
        /// A response is stale in two cases. With request state, it is stale when the task did not
        /// succeed and a JWS error was reported with no retry pending. Without state, it is stale
        /// when it carries no task id. For example, status FAILED with no state and an id present
        /// is done but not stale: the id is removed, the affected folders are refreshed, and the
        /// method returns true. PENDING changes nothing and returns false, so polling continues.
        /// </summary>
        private static bool TaskResponseHandler(JObject jsonObj, string[] inAffectedFolders, WebRequestState state = null)
        {
            var inId = JwsReadData.JwsTaskId(jsonObj);
            var isTaskDone = JwsReadData.JwsTaskIsDone(jsonObj);
            var taskSucceeded = JwsReadData.JwsTaskSucceeded(jsonObj);

            bool isStaleRequest = false;

            if (state != null)
            {
                isStaleRequest = (!taskSucceeded &&
                                  (state.JwsErrorNum != 0 && !state.Retrying));
            }
            else
            {
                isStaleRequest = string.IsNullOrEmpty(inId);
            }

            if ((isTaskDone || isStaleRequest) && !string.IsNullOrEmpty(inId))
            {
                lock (_taskIdList)
                {
                    _taskIdList.Remove(inId);
                }
            }

            // task succeeded
            if (taskSucceeded || isStaleRequest)
            {
                JwsSupport.Instance.GetMessageUpdates();
            }
            // task failed
            else if (isTaskDone && inAffectedFolders?.Any() == true)
            {
                JwsSupport.Instance.UpdateFolders();
                JwsSupport.Instance.MessageCache.ReloadSpecifiedFolders(inAffectedFolders);
            }

            return (isTaskDone || isStaleRequest);
        }

        /// <summary>
        /// Always returns true so the chained jsonCallback in GetStatus is still invoked, whatever
        /// the task state.
        /// </summary>
        private bool TaskResponseHandler(JObject jsonObj, WebRequestState state)
        {
            TaskResponseHandler(jsonObj, affectedFolders, state);
            return true;
        }


        public void GetStatus(string inMailboxId = null, Action<List<JwsMessageData>> messagesCallback = null, Dictionary<string, string> optionalParameters = null, WebRequestJsonReader jsonCallback = null, IJwsRequest jwsRequest = null)
        {
            // Caller-supplied parameters replace this default map, so this task's id is added only
            // when none are given.
            var curOptionalParms = optionalParameters ?? new Dictionary<string, string>()
            {
                {"[taskId]", this.id},
            };

            IJwsRequest request = jwsRequest ?? JwsSupport.GetTaskStatus;

            // The combined reader returns false only when jsonCallback returns false; a null
            // callback counts as true.
            JwsRequestor.Instance.MailRequest(request, new WebRequestJsonReader((jsonObj, state) => this.TaskResponseHandler(jsonObj, state) && jsonCallback?.Invoke(jsonObj, state) != false), false, true, curOptionalParms, null, JwsSupport.Instance.GetMailboxId(inMailboxId), WebRequestor.Instance.JwsMailHost, false, null, false, false, 0);
        }

        /// <summary>
        /// Cancellation is checked before the blocking request. A null response counts as done, so
        /// polling stops.
        /// </summary>
        private static bool HandleTask(string taskId, CancellationToken token, string[] inAffectedFolders = null)
        {
            if (token.IsCancellationRequested)
                return false;

            var curOptionalParms = new Dictionary<string, string>()
            {
                {"[taskId]", taskId},
            };
            if (token.IsCancellationRequested)
                return false;

            var jsonObj = JwsRequestor.Instance.InlineSyncMailRequest(JwsSupport.GetTaskStatus, false, curOptionalParms, null, JwsSupport.Instance.GetMailboxId(null), WebRequestor.Instance.JwsMailHost, false, null);

            var isTaskDone = true;
            if (jsonObj != null)
            {
                isTaskDone = TaskResponseHandler(jsonObj, inAffectedFolders);
            }

            return isTaskDone;
        }

        /// <summary>
        /// Cancels every poll that holds the current source. With startNewCancelation, a fresh
        /// source is installed so later CheckOnTask calls can run.
        /// </summary>
        public static void ShutDownTasks(bool startNewCancelation = false)
        {
            lock (_taskCancelationSource)
            {
                _taskCancelationSource?.Cancel();
                if (startNewCancelation)
                {
                    _taskCancelationSource = new CancellationTokenSource();
                }
            }
        }

        public static CancellationTokenSource GetCurrentCancelationTokenSource()
        {
            lock (_taskCancelationSource)
            {
                return _taskCancelationSource;
            }
        }

        /// <summary>
        /// Checks after msToCheck, then waits 3 and 6 times that delay after each unfinished check.
        /// With the default 10000 ms, checks happen at about 10 s, 40 s and 100 s. An empty id
        /// returns true at once. The result is false if the task is still pending after the third
        /// check or if cancellation is seen between checks. Cancellation during a delay ends the
        /// task as canceled instead.
        /// </summary>
        public Task<bool> CheckOnTask(int msToCheck = 10000)
        {
            if (string.IsNullOrWhiteSpace(this.id))
            {
                return Task.FromResult(true);
            }
            var CTS = GetCurrentCancelationTokenSource();
            var task = Task.Run(async () =>
            {
                await Task.Delay(msToCheck, CTS.Token);
                var isTaskDone = HandleTask(this.id, CTS.Token, this.affectedFolders);

                if (isTaskDone == false)
                {
                    if (CTS.Token.IsCancellationRequested)
                        return isTaskDone;
                    await Task.Delay(3 * msToCheck, CTS.Token);
                    isTaskDone = HandleTask(this.id, CTS.Token, this.affectedFolders);

                    if (isTaskDone == false)
                    {
                        if (CTS.Token.IsCancellationRequested)
                            return isTaskDone;
                        await Task.Delay(6 * msToCheck, CTS.Token);
                        isTaskDone = HandleTask(this.id, CTS.Token, this.affectedFolders);
                    }
                }

                return isTaskDone;
            }, CTS.Token);
            return task;
        }

    }
}
