using System.Net;
using System.Text.Json;
using CECommon;
using CECommon.Structures;
using RestSharp;

namespace CECallbacks;

public class CallBackHandler
{
    /// <summary>
    /// Sends a notification to the specified callback URI about the progress of processing a specific process identified by its ID.
    /// </summary>
    /// <remarks>The method retries sending the notification up to three times if an error occurs during the process. If all attempts fail, a failure message is reported through the progress interface. If the callback URI is null, the method returns immediately without sending a notification.</remarks>
    /// <param name="callbackUri">The URI of the callback endpoint to which the processed notification will be sent.</param>
    /// <param name="processId">The unique identifier of the process for which the notification is being sent.</param>
    /// <param name="progress">A progress reporter used to track the notification process and report errors or important messages.</param>
    public void SendProcessNotification(Uri callbackUri,
        int processId,
        CallbackStates state,
        IProgress<ProgressMessage> progress)
    {
        if (callbackUri == null) return;
        var retries = 0;
        var zoneSelectionURL = "";
        switch (state)
        {
            case CallbackStates.ZonesApproved:
                // Only ZonesApproved and ProcessComplete get a link; every other state sends an
                // empty ZoneSelectionUrl. The relative path is resolved against the base URL, so a
                // base without a trailing slash loses its last segment.
                zoneSelectionURL = new Uri(Global.PortalBaseUrl,
                    $"zoneselection/{processId}").ToString();
                break;
            case CallbackStates.ProcessComplete:
                zoneSelectionURL = new Uri(Global.ApiBaseUrl,
                    $"processes/{processId}/download").ToString();
                break;
        }
        // Four attempts in all: three failures sleep 2 s each (6 s total) before the fourth and
        // final attempt.
        while (retries < 4)
        {
            try
            {
                var jsonContent = JsonSerializer.Serialize(new
                {
                    ProcessId = processId,
                    State = state.ToString(),
                    ZoneSelectionUrl = zoneSelectionURL
                });
                progress.Report(new ProgressMessage($"Sending callback notification to {callbackUri}",
                    processId));
                // An empty resource posts straight to callbackUri.
                var request = new RestRequest("", Method.Post);
                request.AddParameter("application/json", jsonContent, ParameterType.RequestBody);
                var client = new RestClient(callbackUri);
                var response = client.Execute(request);
                // Only 200 counts as success; any other status, even another 2xx, is retried.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception(response.Content);
                }

                break;
            }
            catch (Exception)
            {
                if (retries < 3)
                {
                    retries++;
                    Thread.Sleep(2000); // wait 2 seconds
                }
                else
                {
                    progress.Report(new ProgressMessage("Callback notification failed"));
                    // Forces the loop to end after the final failure is reported.
                    retries = 4;
                }
            }
        }
    }
}
