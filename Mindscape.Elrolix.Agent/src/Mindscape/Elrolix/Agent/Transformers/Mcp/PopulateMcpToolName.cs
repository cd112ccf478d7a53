/*
 * Appends the MCP tool name to the URL of the primary HTTP trace when the trace's ToolStarted
 * marker calls all carry the same valid tool name. Any marker call triggers Transform, which then
 * scans every method in the context, so the outcome does not depend on which marker fired. The
 * name is added as a path segment after a trailing "/mcp", or kept if it is already there. The
 * query and fragment of Url are preserved, while WildcardedUrl gets the same path without them.
 */
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Mcp
{
	public sealed class PopulateMcpToolName : ITraceTransformer
	{
		public const string ToolStartedMethodName = "ToolStarted";
		public const string ToolNameArgumentName = "toolName";
		public const int MaximumToolNameLength = 128;

		public bool Handles(MethodPair method)
		{
			return method?.MethodInfo?.ClassName == "Elrolix.API.ApiService.Mcp.McpCorrelationMarkers" &&
				method.MethodInfo.MethodName == ToolStartedMethodName;
		}

		public void Transform(MethodPair method, ITransformerContext context)
		{
			// The target is the bundle's primary trace, not context.Trace. The null-conditional
			// chain makes a missing context or bundle a no-op.
			if (!(context?.ProcessingContext?.Bundle?.PrimaryTrace is HttpTraceDetails httpTrace))
			{
				return;
			}

			var toolName = GetSingleToolName(context);
			// Nothing changes if the markers disagree, if any marker lacks a valid name, or if the
			// URL path does not end in /mcp.
			if (toolName == null || !TryAppendToolName(httpTrace.Url, toolName, out var updatedUrl))
			{
				return;
			}

			httpTrace.Url = updatedUrl;
			// If the wildcarded URL cannot take the name, for example because it is empty, it is
			// rebuilt from the updated Url. In both cases the query and fragment are stripped.
			httpTrace.WildcardedUrl = TryAppendToolName(httpTrace.WildcardedUrl, toolName, out var updatedWildcardedUrl)
				? RemoveQueryAndFragment(updatedWildcardedUrl)
				: RemoveQueryAndFragment(updatedUrl);
		}

		private static string GetSingleToolName(ITransformerContext context)
		{
			string toolName = null;
			var methods = context.GetAllReadOnly();
			for (var i = 0; i < methods.Count; i++)
			{
				var method = methods[i];
				if (method?.MethodInfo?.ClassName != "Elrolix.API.ApiService.Mcp.McpCorrelationMarkers" ||
					method.MethodInfo.MethodName != ToolStartedMethodName)
				{
					continue;
				}

				// A single unreadable marker voids the whole result instead of being skipped.
				if (!TryGetToolName(method.Call, out var candidateToolName))
				{
					return null;
				}

				if (toolName == null)
				{
					toolName = candidateToolName;
				}
				else if (!string.Equals(toolName, candidateToolName, System.StringComparison.Ordinal))
				{
					return null;
				}
			}

			return toolName;
		}

		private static bool TryGetToolName(ProfiledMethodCall call, out string toolName)
		{
			toolName = null;
			if (call?.Arguments == null)
			{
				return false;
			}

			for (var i = 0; i < call.Arguments.Count; i++)
			{
				var argument = call.Arguments[i];
				// Only a string argument named toolName with exactly one value counts. If no
				// argument matches, the marker is treated as unreadable.
				if (argument?.Name != ToolNameArgumentName ||
					argument.Type != VariableType.String ||
					argument.ValueCount != 1)
				{
					continue;
				}

				try
				{
					// The "as" cast yields null for a non-string value, which IsValidToolName
					// rejects. The catch handles GetValue itself throwing InvalidCastException.
					toolName = argument.GetValue(0) as string;
					return IsValidToolName(toolName);
				}
				catch (System.InvalidCastException)
				{
					toolName = null;
					return false;
				}
			}

			return false;
		}

		internal static bool IsValidToolName(string toolName)
		{
			// The name becomes a URL path segment, so "." and ".." are refused, as is "unknown" in
			// any letter case. Names over 128 characters are also refused.
			if (string.IsNullOrEmpty(toolName) ||
				toolName.Length > MaximumToolNameLength ||
				toolName == "." ||
				toolName == ".." ||
				string.Equals(toolName, "unknown", System.StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			// Only ASCII letters, digits, underscore, hyphen and dot pass. "get-weather_v2" is
			// accepted; "get weather" and "tool/x" are not.
			for (var i = 0; i < toolName.Length; i++)
			{
				var c = toolName[i];
				var characterIsAccepted =
					(c >= 'a' && c <= 'z') ||
					(c >= 'A' && c <= 'Z') ||
					(c >= '0' && c <= '9') ||
					c == '_' ||
					c == '-' ||
					c == '.';

				if (!characterIsAccepted)
				{
					return false;
				}
			}

			return true;
		}

		private static bool TryAppendToolName(string url, string toolName, out string updatedUrl)
		{
			updatedUrl = null;
			if (string.IsNullOrEmpty(url))
			{
				return false;
			}

			var delimiterIndex = url.Length;
			var queryIndex = url.IndexOf('?');
			if (queryIndex >= 0)
			{
				delimiterIndex = queryIndex;
			}

			var fragmentIndex = url.IndexOf('#');
			if (fragmentIndex >= 0 && fragmentIndex < delimiterIndex)
			{
				delimiterIndex = fragmentIndex;
			}

			// Trailing slashes are trimmed from the path, so "/mcp/" and "/mcp//" match as well.
			var path = url.Substring(0, delimiterIndex).TrimEnd('/');
			var suffix = url.Substring(delimiterIndex);
			var expectedToolPath = "/mcp/" + toolName;
			// A path that already ends in "/mcp/<tool>" (ordinal, case-sensitive) is returned
			// without its trailing slashes, so the name is not appended a second time.
			if (path.EndsWith(expectedToolPath, System.StringComparison.Ordinal))
			{
				updatedUrl = path + suffix;
				return true;
			}

			// Unlike the tool suffix above, "/mcp" is matched case-insensitively. For example,
			// "/MCP" with tool "search" gives "/MCP/search".
			if (!path.EndsWith("/mcp", System.StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			updatedUrl = path + "/" + toolName + suffix;
			return true;
		}

		private static string RemoveQueryAndFragment(string url)
		{
			var delimiterIndex = url.Length;
			var queryIndex = url.IndexOf('?');
			if (queryIndex >= 0)
			{
				delimiterIndex = queryIndex;
			}

			var fragmentIndex = url.IndexOf('#');
			if (fragmentIndex >= 0 && fragmentIndex < delimiterIndex)
			{
				delimiterIndex = fragmentIndex;
			}

			// With neither ? nor #, the delimiter stays at Length and the whole URL is returned.
			return url.Substring(0, delimiterIndex);
		}
	}
}
