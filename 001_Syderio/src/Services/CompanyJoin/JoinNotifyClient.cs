using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Syderio.Helpers;

namespace Syderio.Services.CompanyJoin
{
    /// <summary>
    /// Asks the Syderio service to send the emails behind the join flow: the admin's mail about a
    /// new join request, and the invitation mails. The request or invitation is already saved when
    /// this runs, so a false answer only means the mail did not go out.
    /// </summary>
    public sealed class JoinNotifyClient : IJoinNotifier
    {
        private readonly SyderioApiClient _api;

        public JoinNotifyClient(SyderioApiClient api)
        {
            _api = api;
        }

        /// <summary>The notifier on the running app's signed-in session.</summary>
        public static JoinNotifyClient ForApp() => new JoinNotifyClient(new SyderioApiClient());

        public Task<bool> NotifyJoinRequestAsync(Guid requestId) =>
            PostAsync(new { kind = "join_request", request_id = requestId.ToString() });

        public Task<bool> NotifyInvitesAsync(IReadOnlyList<Guid> inviteIds) =>
            PostAsync(new { kind = "invites", invite_ids = inviteIds.Select(i => i.ToString()).ToArray() });

        private async Task<bool> PostAsync(object body)
        {
            try
            {
                await _api.PostJoinNotifyAsync(JsonSerializer.Serialize(body)).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Info("[CompanyJoin] Join notice not sent (" + ex.GetType().Name + ").");
                return false;
            }
        }
    }
}
