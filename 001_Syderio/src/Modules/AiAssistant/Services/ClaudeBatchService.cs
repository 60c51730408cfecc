/*
 * Batch runner that sends nothing: after a cancellation check it returns an empty map for no
 * requests, and otherwise logs and returns null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Helpers;

namespace Syderio.Modules.AiAssistant.Services;

public sealed class ClaudeBatchService
{
	public sealed record BatchRequest(string CustomId, string Model, int MaxTokens, string System, string UserContent);

	public Task<Dictionary<string, string>> RunAsync(IReadOnlyList<BatchRequest> reqs, Action<string> progress, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		// A null or empty list gets a non-null empty dictionary, distinct from the null below.
		if (reqs == null || reqs.Count == 0)
		{
			return Task.FromResult(new Dictionary<string, string>());
		}
		Logger.Info("[Batch] The batch service is not available through Syderio; using the sequential path.");
		// Null, not an empty map, shows that no batch ran; progress is never called.
		return Task.FromResult<Dictionary<string, string>>(null);
	}
}
