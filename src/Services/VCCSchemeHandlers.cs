using System.Web;
using VCCApp.Models;
using VRC.CreatorCompanion.Core;

namespace VCCApp.Services
{
    public class VCCSchemeHandlers
    {
        public static VCCSchemeRequest? CreateVCCSchemeRequest(Uri url)
        {
            if (url.Scheme != "vcc") return null;
            if (url.Segments.Length < 2) return null;

            VCCSchemeRequest request = new VCCSchemeRequest();

            if (Enum.TryParse(url.Host, out VCCSchemeRequest.VCCUtilityType utilityType))
            {
                request.UtilityType = utilityType;
            }
            else
            {
                request.UtilityType = VCCSchemeRequest.VCCUtilityType.unknown;
                return null;
            }
            
            if (Enum.TryParse(url.Segments[1], out VCCSchemeRequest.VPMCommand vpmCommand))
            {
                request.Command = vpmCommand;
            }
            else
            {
                request.Command = VCCSchemeRequest.VPMCommand.unknown;
                return null;
            }

            request.Parameters = HttpUtility.ParseQueryString(url.Query);

            return request;
        }
        
        public static AddPackageRepoRequest? CreateAddPackageRepoRequest(VCCSchemeRequest request)
        {
            // The url key must be present, though its value may be empty; repeated url parameters
            // are read back joined by commas.
            if (request.UtilityType != VCCSchemeRequest.VCCUtilityType.vpm ||
                request.Command != VCCSchemeRequest.VPMCommand.addRepo ||
                !request.Parameters.AllKeys.Contains("url"))
            {
                return null;
            }
            
            var headers = new Dictionary<string, string>();

            var rawHeaders = request.Parameters.GetValues("headers[]");
            if (rawHeaders is not null)
            {
                foreach (var header in rawHeaders)
                {
                    // Splitting at the first colon only keeps colons in values: "Authorization:
                    // Bearer a:b" gives Authorization and Bearer a:b. Entries with no colon are
                    // dropped, and a repeated header name makes Add throw.
                    var headerParts = header.Split(new[] { ':' }, 2);
                    if (headerParts.Length == 2)
                    {
                        headers.Add(headerParts[0].Trim(), headerParts[1].Trim());
                    }
                }
            }

            return new AddPackageRepoRequest()
            {
                url = request.Parameters["url"],
                headers = headers,
            };
        }
        
        public static async Task<IApiResponse> HandleCustomUrl(Uri url)
        {
            var request = CreateVCCSchemeRequest(url);
            if (request == null) return new ApiResult { success = false, data = "Invalid VCC Scheme URL: " + url };

            switch (request.UtilityType)
            {
                case VCCSchemeRequest.VCCUtilityType.unknown:
                    return new ApiResult { success = false, data = "Unknown VCC Utility: " + url.Host };
                case VCCSchemeRequest.VCCUtilityType.vpm:
                    return await HandleVPMRequest(request);
                default:
                    // Any other parsed utility type is reported as success without further action.
                    return new ApiResult { success = true, data = "Handling Custom url `" + url + "`" };
            }
        }

        private static async Task<IApiResponse> HandleVPMRequest(VCCSchemeRequest request)
        {
            switch (request.Command)
            {
                case VCCSchemeRequest.VPMCommand.unknown:
                    break;
                case VCCSchemeRequest.VPMCommand.addRepo:
                    return await HandleAddRepoRequest(request);
            }
            
            return new ApiResult { success = false, data = "Unknown VPM Command: " + request.Command };
        }

        private static async Task<IApiResponse> HandleAddRepoRequest(VCCSchemeRequest request)
        {
            var addPackageRepoRequest = CreateAddPackageRepoRequest(request);
            if (addPackageRepoRequest is null)
            {
                return new ApiResult { success = false, data = "Invalid VPM Command: " + request.Command };
            }

            // The repo is not added here; success means only that the request went to the front
            // end. Raising the window goes through the window's Invoke.
            await Program.Server.SendWSMessage(new WSMessage { messageType = "addRepo", data = addPackageRepoRequest.Value });
            Program.MainWindow.Invoke(() =>
            {
                Utilities.BringToFront(Program.MainWindow.WindowHandle);
            });
            
            return new ApiResult { success = true, data = "Sent VPM Command: " + request.Command };
        }
    }
}
