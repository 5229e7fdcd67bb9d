/*
 * Polls for an application update in the background: after a 2 second start delay it checks every
 * 30 seconds, forever, and pushes each result to the front end over the WebSocket server as an
 * updateAvailable message.
 */
using System.Runtime.ExceptionServices;
using VRC.CreatorCompanion.Core;
using VRC.PackageManagement.Core;
using VRC.PackageManagement;
using static VRC.CreatorCompanion.Core.VCCUpdater;
using Newtonsoft.Json;
using VCCApp.Models;

namespace VCCApp.Services
{
    public static class UpdateChecker
    {
        private static readonly int UPDATE_CHECK_INITIAL_DELAY = 2000;
        private static readonly int UPDATE_CHECK_DELAY_MS = 30000;

        public static async void CheckForUpdates()
        {
            await Task.Delay(UPDATE_CHECK_INITIAL_DELAY);

            while (true)
            {
                UpdateInfo update = null;
                try
                {
                    update = await UpdateAvailable();
                }
                catch
                {
                    VRCLibLogger.LogError($"Could not check for update. Please check your internet connection. Retrying in {UPDATE_CHECK_DELAY_MS / 1000} seconds.");
                }

                // A failed check leaves update null, and the null is still sent, so the front end
                // gets a message on every pass.
                await Program.Server.SendWSMessage(new WSMessage { messageType = "updateAvailable", data = update });
                
                await Task.Delay(UPDATE_CHECK_DELAY_MS);
            }
        }
    }
}
