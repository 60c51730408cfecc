/*
 * Asks for a project kind and an optional description, sends them to Claude as a single user
 * message under a fixed system prompt, and parses the reply into a ProjectTemplate. On success it
 * stores ResultTemplate and closes with DialogResult true, so callers read the template after
 * ShowDialog returns true. A parse failure or a service error returns the user to the question
 * panel with the message shown, and Propose becomes usable again for another try. SwitchToThinking
 * and SwitchToError keep exactly one of the question or thinking panels visible.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.AiAssistant.Views
{
    /// <summary>
    /// "Let Flo propose one" — a follow-up that builds a project filing template
    /// from a couple of selections + a free-text line, calling Flo's chat (no
    /// tools needed) and parsing the JSON it returns.
    /// </summary>
    public partial class FloProposeDialog : Window
    {
        private readonly ClaudeService _claude;
        private readonly string _projectName;

        /// <summary>
        /// Assigned only after a reply parses, and just before DialogResult is set to true; it
        /// stays null on cancel or failure.
        /// </summary>
        public ProjectTemplate? ResultTemplate { get; private set; }

        public FloProposeDialog(string projectName)
        {
            InitializeComponent();
            // A null project name becomes an empty string, so the subtitle and the user message
            // never contain "null".
            _projectName = projectName ?? "";
            // The dialog builds its own ClaudeService rather than receiving one.
            _claude = new ClaudeService();
            TxtSubtitle.Text = $"A couple of quick questions about \"{_projectName}\", then Flo proposes a folder tree.";
        }

        private void BtnCancel_Click(object? sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog closes it.
            DialogResult = false;
        }

        private async void BtnPropose_Click(object? sender, RoutedEventArgs e)
        {
            // The first checked option in this order wins; if none is checked the kind falls back
            // to "other".
            string kind =
                OptConstruction.IsChecked == true ? "construction"  :
                OptOffice.IsChecked       == true ? "office"        :
                OptAgri.IsChecked         == true ? "agriculture"   :
                OptResearch.IsChecked     == true ? "research"      :
                                                    "other";
            string description = TxtDescription.Text?.Trim() ?? "";

            SwitchToThinking();
            // Disabled while the request runs to stop a second send; only failure paths turn it
            // back on, since success closes the window.
            BtnPropose.IsEnabled = false;

            try
            {
                var template = await ProposeAsync(kind, description);
                if (template == null)
                {
                    SwitchToError("Flo's reply didn't parse as a template. Try again, or use Tweak instead.");
                    BtnPropose.IsEnabled = true;
                    return;
                }
                ResultTemplate = template;
                DialogResult   = true;
            }
            catch (Exception ex)
            {
                // Covers errors raised from the service reply inside ProposeAsync as well as any
                // other exception, showing the message in the error panel.
                SwitchToError(ex.Message);
                BtnPropose.IsEnabled = true;
            }
        }

        private void SwitchToThinking()
        {
            QuestionPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility    = Visibility.Collapsed;
            ThinkingPanel.Visibility = Visibility.Visible;
        }

        private void SwitchToError(string message)
        {
            QuestionPanel.Visibility = Visibility.Visible;
            ThinkingPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility    = Visibility.Visible;
            TxtError.Text            = message;
        }

        /// <summary>Build a system + user message, send to Claude, parse JSON.</summary>
        private async Task<ProjectTemplate?> ProposeAsync(string kind, string description)
        {
            var sys = BuildSystemPrompt();
            var user = BuildUserMessage(kind, description);

            var messages = new List<AssistantChatMessage>
            {
                new("user", user)
            };

            // No tools are passed and the third tuple element is discarded; only the reply text
            // and error are used.
            var (text, err, _) = await _claude.SendAsync(
                systemPrompt: sys,
                messages:     messages,
                model:        "claude-sonnet-5-5",
                maxTokens:    2048,
                tools:        null,
                maxToolRounds: 6);

            // A non-empty error becomes an exception so BtnPropose_Click shows it through its
            // catch block.
            if (!string.IsNullOrEmpty(err)) throw new Exception(err);
            // A blank reply is treated like an unparseable one and yields the "didn't parse"
            // message.
            if (string.IsNullOrWhiteSpace(text)) return null;

            return ParseTemplate(text);
        }

        private static ProjectTemplate? ParseTemplate(string raw)
        {
            // Defensive: strip code fences if Claude wrapped in ```json … ```
            try
            {
                var t = raw.Trim();
                if (t.StartsWith("```"))
                {
                    // Drops the opening fence line, e.g. "```json", then cuts at the last fence,
                    // so "```json\n{...}\n```" leaves "{...}\n".
                    int firstNl = t.IndexOf('\n');
                    if (firstNl > 0) t = t[(firstNl + 1)..];
                    int lastFence = t.LastIndexOf("```", StringComparison.Ordinal);
                    if (lastFence > 0) t = t[..lastFence];
                }
                // Keeps the span from the first '{' to the last '}', discarding any prose around
                // the object; no braces, or a '}' before the first '{', gives null.
                int start = t.IndexOf('{');
                int end   = t.LastIndexOf('}');
                if (start < 0 || end <= start) return null;
                t = t[start..(end + 1)];

                // Property names are read as snake_case, case-insensitively.
                var opts = new JsonSerializerOptions
                {
                    PropertyNamingPolicy        = JsonNamingPolicy.SnakeCaseLower,
                    PropertyNameCaseInsensitive = true,
                    DefaultIgnoreCondition      = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };
                var tpl = JsonSerializer.Deserialize<ProjectTemplate>(t, opts);
                if (tpl == null) return null;

                // Stamp metadata the model can't reliably compute on its own.
                tpl.Starter = "ai-custom";
                if (tpl.Purposes != null)
                {
                    foreach (var kv in tpl.Purposes)
                    {
                        // Null purpose entries are skipped; SetBy and SetAt are filled only when
                        // missing, with a default SetAt meaning DateTime.MinValue was never set.
                        if (kv.Value == null) continue;
                        if (string.IsNullOrEmpty(kv.Value.SetBy))   kv.Value.SetBy = "flo-propose";
                        if (kv.Value.SetAt == default)              kv.Value.SetAt = DateTime.UtcNow;
                    }
                }
                return tpl;
            }
            catch
            {
                // Malformed JSON or a type mismatch lands here, so every parse failure becomes
                // null rather than an exception.
                return null;
            }
        }

        /// <summary>
        /// The prompt fixes the snake_case JSON shape that ParseTemplate's naming policy expects,
        /// so a change to the keys here has to match the ProjectTemplate properties.
        /// </summary>
        private static string BuildSystemPrompt()
        {
            return
                "You are Flo, an in-app filing-template proposer for a desktop assistant called Syderio (used by South African engineering and small-business teams). " +
                "The user has told you what KIND of project they have. Propose a sensible folder structure for it.\n\n" +
                "OUTPUT FORMAT — return ONLY a JSON object in this exact shape, with no prose before or after:\n\n" +
                "{\n" +
                "  \"version\": 2,\n" +
                "  \"starter\": \"ai-custom\",\n" +
                "  \"folders\": [\n" +
                "    { \"path\": \"00 Project Admin\", \"purpose\": \"project_admin\" },\n" +
                "    { \"path\": \"01 Correspondence\" },\n" +
                "    { \"path\": \"01 Correspondence/Emails\", \"purpose\": \"emails\" },\n" +
                "    ...\n" +
                "  ],\n" +
                "  \"purposes\": {\n" +
                "    \"emails\":    { \"path\": \"01 Correspondence/Emails\" },\n" +
                "    \"diary\":     { \"path\": \"07 Construction Phase/06 Diary\" },\n" +
                "    \"reports\":   { \"path\": \"05 Reports & Documents\" }\n" +
                "  }\n" +
                "}\n\n" +
                "RULES:\n" +
                "- The `folders` array lists every folder to create on disk. Use forward slashes for paths. Number top-level folders 00, 01, … so they sort naturally.\n" +
                "- The `purposes` map links Syderio modules to a folder. Use the same path as a folder in `folders`. Every purpose path MUST appear in `folders` first.\n" +
                "- CANONICAL PURPOSE KEYS (use ONLY these): `emails`, `correspondence`, `meetings`, `meeting_recordings`, `voice_notes`, `reports`, `drawings`, `photos`, `photos_site`, `diary`, `logsheets`, `instructions`, `ncrs`, `approvals`, `invoices`, `personnel`, `project_admin`, `health_safety`.\n" +
                "- REQUIRED purposes (must always be mapped): `emails`, `reports`, `drawings`, `photos`, `meetings`. Construction projects ALSO require `diary`.\n" +
                "- Optional purposes: map only if they fit the project kind.\n" +
                "- British English folder names. Sensible Title Case. No emojis. No trailing slashes.\n" +
                "- For construction projects, use a Prilebex-style CYVENIX 6-stage shape (00 Project Admin / 01 Correspondence / 02 Tender / 03 Concept Design / 04 Preliminary Design / 05 Reports & Documents / 06 Detail Design / 07 Construction Phase / 08 Project Closeout). Construction Phase has 01 Site Establishment / 02 Materials / 03 Certificates / 04 Drawings / 05 Programme / 06 Diary / 07 Health & Safety / 08 Photos subfolders.\n" +
                "- For office / admin: keep it small — 00 Administration / 01 Correspondence (with Emails sub) / 02 Reports / 03 Documents / 04 Meetings / 05 Photos.\n" +
                "- For agriculture: 00 Project Admin / 01 Correspondence / 02 Fields / 03 Livestock / 04 Inputs / 05 Harvest / 06 Sales / 07 Photos / 08 Voice Notes / 09 Meetings / 10 Reports.\n" +
                "- For research: 00 Project Admin / 01 Correspondence / 02 Literature / 03 Data / 04 Analysis / 05 Reports / 06 Meetings / 07 Photos.\n" +
                "- For 'other': use the user's free-text description to pick the closest shape — but always include the REQUIRED purpose links.\n\n" +
                "Return ONLY the JSON object. No commentary. No markdown fences.";
        }

        /// <summary>
        /// Builds lines like "Project name: Bridge", "Kind: office", then a blank line and the
        /// closing request; the "Specifics:" line is added only for a non-blank description.
        /// </summary>
        private string BuildUserMessage(string kind, string description)
        {
            var sb = new StringBuilder();
            sb.Append("Project name: ").AppendLine(_projectName);
            sb.Append("Kind: ").AppendLine(kind);
            if (!string.IsNullOrWhiteSpace(description))
            {
                sb.AppendLine();
                sb.Append("Specifics: ").AppendLine(description);
            }
            sb.AppendLine();
            sb.Append("Propose the folder tree as JSON now.");
            return sb.ToString();
        }
    }
}
