/*
 * Maps WebSocket message types to async handlers: callers register with AddHandler and look up
 * with TryGetHandler, which on a miss returns a handler that yields null. The constructor
 * registers log and subscribes to settings changes, which are pushed to the front end as JSON.
 */
using Newtonsoft.Json;
using VCCApp.Models;
using VRC.CreatorCompanion.Core;
using VRC.PackageManagement.Core;
using VRC.PackageManagement;

namespace VCCApp.Services
{
    public class WSHandlers
    {
        public Dictionary<string, Func<WSMessage, Task<object>>> Handlers { get => _handlers; }
        private Dictionary<string, Func<WSMessage, Task<object>>> _handlers = new Dictionary<string, Func<WSMessage, Task<object>>>();

        public void AddHandler(string path, Func<WSMessage, Task<object>> handler)
        {
            // Duplicate types, including log, make Add throw.
            _handlers.Add(path, handler);
        }

        public WSHandlers()
        {
            _handlers.Add("log", LogFrontend);
            // Each constructed instance adds another subscription.
            Settings.OnSettingsChanged += HandleSettingsChanged;
        }

        public bool TryGetHandler(WSMessage message, out Func<WSMessage, Task<object>> handler)
        {
            if (_handlers.ContainsKey(message.messageType))
            {
                handler = _handlers[message.messageType];
                return true;
            }
            else
            {
                handler = EmptyHandler;
                return false;
            }
        }

        private Task<object> EmptyHandler(WSMessage message)
        {
            return Task.FromResult<object>(null);
        }
        
        private Task<object> LogFrontend(WSMessage message)
        {
            // A log message with null data throws here.
            VRCLibLogger.LogInfo(message.data.ToString());
            return EmptyHandler(message);
        }
        
        private static void HandleSettingsChanged(Settings settings)
        {
            // Blocks until the send finishes; data is the serialized JSON string, not the settings
            // object.
            Program.Server.SendWSMessage(new WSMessage
                {
                    messageType = "settingsChanged",
                    data = JsonConvert.SerializeObject(settings, Settings.JsonWriteOptions)
                })
            .Wait();
        }
    }
}
