/*
 * Carries out voice-recognised chat commands by driving the chat screen's view model rather than
 * the services, so each action goes through the same selection, filter and send paths a user
 * would. Commands naming a person first go through ResolvePersonAsync, which may ask the user to
 * choose; sends and calls then ask for confirmation before changing anything. Only StartCallAsync
 * localises its texts and fills the spoken reply, and ReadLatestAsync puts the read-out messages
 * there.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Telnotor.Common.Models;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.ViewModels;

namespace GarvaRio.Core.Voice
{
    public sealed class ChatVoiceActionService : IChatVoiceActionService
    {
        /// <summary>
        /// The view model is fetched through the resolver on every access instead of being stored,
        /// so each use of Chat below is a separate resolver call.
        /// </summary>
        private ChatViewModel Chat => (ChatViewModel)_resolve(typeof(ChatViewModel));
        private IChatService _chatService;
        private IUserSession _userSession;
        private IDialogService _dialogs;
        private Func<Type, object> _resolve;
        private Action _openCalendar;

        public ChatVoiceActionService(IChatService chatService, IUserSession userSession, IDialogService dialogs,
            Func<Type, object> resolve, Action openCalendar)
        {
            _chatService = chatService;
            _userSession = userSession;
            _dialogs = dialogs;
            _resolve = resolve;
            _openCalendar = openCalendar;
        }

        public async Task<VoiceActionResult> OpenChatWithAsync(string personQuery)
        {
            var (person, cancelled) = await ResolvePersonAsync(personQuery);
            if (cancelled)
                return new VoiceActionResult(false, "Cancelled.", null);
            if (person == null)
                return new VoiceActionResult(false, $"No one found matching \"{personQuery}\".", null);

            Chat.SelectedChatUser = person;
            return new VoiceActionResult(true, $"Opened chat with {person.DisplayName}.", null);
        }

        public Task<VoiceActionResult> ShowUnreadAsync()
        {
            Chat.ApplyFilterCommand.Execute("Unread");
            return Task.FromResult(new VoiceActionResult(true, "Showing unread chats.", null));
        }

        public async Task<VoiceActionResult> ReadLatestAsync(int maxMessages)
        {
            // With no chat selected, the first entry of the currently filtered list is opened, so
            // an active filter or search decides which chat gets read.
            if (Chat.SelectedChatUser == null)
            {
                // Nothing open — fall back to the most recent chat, like a human would.
                var recent = Chat.FilteredChats.FirstOrDefault();
                if (recent == null)
                    return new VoiceActionResult(false, "There are no chats yet.", null);
                Chat.SelectedChatUser = recent;
            }

            // Messages load asynchronously — give them a moment to arrive.
            for (int attempt = 0; attempt < 30 && Chat.CurrentMessages.Count == 0; attempt++)
                await Task.Delay(100);

            // The loop above polls up to 30 times at 100 ms, about three seconds, stopping once a
            // message appears; a chat still empty after that is reported as having no messages,
            // with success true.
            if (Chat.CurrentMessages.Count == 0)
                return new VoiceActionResult(true, "This chat has no messages yet.", null);

            // Takes the last maxMessages entries: with 10 messages and maxMessages 3 it skips 7,
            // and Math.Max keeps the skip at 0 when fewer exist; each content is cut to 200
            // characters.
            var lines = Chat.CurrentMessages
                .Skip(Math.Max(0, Chat.CurrentMessages.Count - maxMessages))
                .Select(m => m.SenderName + ": " + Trim(m.Content, 200));
            // The lines, joined with ". ", go into the spoken text, while the status line only
            // names the chat.
            return new VoiceActionResult(true, $"Read the latest messages from {Chat.SelectedChatUser?.DisplayName}.",
                string.Join(". ", lines));
        }

        public async Task<VoiceActionResult> SendMessageAsync(string personQuery, string message)
        {
            var (person, cancelled) = await ResolvePersonAsync(personQuery);
            if (cancelled)
                return new VoiceActionResult(false, "Cancelled.", null);
            if (person == null)
                return new VoiceActionResult(false, $"No one found matching \"{personQuery}\".", null);

            // Spoken sends must be confirmed (spec) — never fire off a message by accident.
            bool confirmed = await _dialogs.AskQuestionAsync($"Send to {person.DisplayName}?", $"“{message}”");
            // Confirmation comes before the selection or draft text is touched, so declining
            // leaves the chat screen as it was.
            if (!confirmed)
                return new VoiceActionResult(false, "Cancelled — nothing was sent.", null);

            // The selection and draft text are set before the command executes, the same state a
            // typed send would leave behind.
            Chat.SelectedChatUser = person;
            Chat.MessageText = message;
            Chat.SendMessageCommand.Execute(null); // the same send path as typing it
            return new VoiceActionResult(true, $"Sent to {person.DisplayName}.", null);
        }

        public async Task<VoiceActionResult> ReplyAsync(string message)
        {
            // The open chat is captured before awaiting the dialog, so the question and the result
            // text name the chat that was open when the reply was asked for.
            var current = Chat.SelectedChatUser;
            if (current == null)
                return new VoiceActionResult(false, "Open a chat to reply in first.", null);

            bool confirmed = await _dialogs.AskQuestionAsync($"Send to {current.DisplayName}?", $"“{message}”");
            if (!confirmed)
                return new VoiceActionResult(false, "Cancelled — nothing was sent.", null);

            Chat.MessageText = message;
            Chat.SendMessageCommand.Execute(null);
            return new VoiceActionResult(true, $"Sent to {current.DisplayName}.", null);
        }

        public Task<VoiceActionResult> SearchChatsAsync(string topic)
        {
            // Only the search text changes; an active filter such as Unread stays applied.
            Chat.SearchText = topic;
            return Task.FromResult(new VoiceActionResult(true, $"Chats filtered for \"{topic}\".", null));
        }

        public Task<VoiceActionResult> ShowAllChatsAsync()
        {
            // Clears the search as well as resetting the filter, undoing both SearchChatsAsync and
            // ShowUnreadAsync.
            Chat.SearchText = string.Empty;
            Chat.ApplyFilterCommand.Execute("All");
            return Task.FromResult(new VoiceActionResult(true, "Showing all chats.", null));
        }

        public Task<VoiceActionResult> OpenCalendarAsync()
        {
            _openCalendar();
            return Task.FromResult(new VoiceActionResult(true, "Calendar opened.", null));
        }

        public async Task<VoiceActionResult> StartCallAsync(string personQuery, bool video, string replyLanguage)
        {
            // The permission check runs before the name lookup, so a user who may not call is
            // never shown a chooser; this refusal also fills the spoken text.
            if (!_userSession.CanStartCalls)
            {
                string notAllowed = VoiceStrings.Get("CallsNotAllowed", replyLanguage);
                return new VoiceActionResult(false, notAllowed, notAllowed);
            }

            var (person, cancelled) = await ResolvePersonAsync(personQuery);
            if (cancelled)
            {
                return new VoiceActionResult(false, VoiceStrings.Get("Cancelled", replyLanguage), null);
            }
            if (person == null)
            {
                return new VoiceActionResult(false, VoiceStrings.Format("NoOneFound", replyLanguage, personQuery), null);
            }

            // Never place a call from a misheard thought alone — confirm first.
            // The spoken form still carries the human name; the dialog also shows the email.
            bool confirmed = await _dialogs.AskQuestionAsync(
                VoiceStrings.Format(video ? "VideoCallQuestion" : "CallQuestion", replyLanguage, person.DisplayName),
                person.Email);
            if (!confirmed)
            {
                return new VoiceActionResult(false, VoiceStrings.Get("CallCancelled", replyLanguage), null);
            }

            // The person is selected in the chat view before the call starts, and the call is
            // addressed by StringId rather than by display name.
            var call = (CallViewModel)_resolve(typeof(CallViewModel));
            Chat.SelectedChatUser = person;
            if (video)
                await call.StartVideoCallAsync(person.StringId);
            else
                await call.StartCallAsync(person.StringId);

            string message = VoiceStrings.Format("Calling", replyLanguage, person.DisplayName);
            return new VoiceActionResult(true, message, message);
        }

        // ---------------------------------------------------------------- people

        /// <summary>
        /// Resolves a spoken name to a person the same way a human user
        /// would: exact (case-insensitive) display-name match wins; otherwise every
        /// participant whose name contains the query. One candidate → used directly;
        /// several → the user is asked once (capped at 6); none → the result is null
        /// with <c>Cancelled=false</c>.
        /// </summary>
        private async Task<(ChatUser Person, bool Cancelled)> ResolvePersonAsync(string query)
        {
            // Loads the users for the signed-in user and drops any without a display name, so the
            // comparisons below never see a null or blank name.
            var everyone = (await _chatService.GetAllUsersAsync(_userSession.CurrentUserId))
                .Where(u => !string.IsNullOrWhiteSpace(u.DisplayName))
                .ToList();

            var exact = everyone
                .Where(u => string.Equals(u.DisplayName, query, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (exact.Count == 1)
                return (exact[0], false);

            // Several identical exact names stay ambiguous and go straight to the chooser; only
            // with no exact match does the substring search run, so "ann" matches both "Anna" and
            // "Joanne" and leads to a choice.
            var matches = exact.Count > 1
                ? exact
                : everyone.Where(u => u.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0)
                return (null, false);
            if (matches.Count == 1)
                return (matches[0], false);

            // At most the first six matches are offered and only the first selected user is used;
            // a null or empty selection counts as cancelling.
            var chosen = (await _dialogs.SelectUsersAsync(
                "Which person did you mean?", matches.Take(6), false)).Item1;
            var picked = chosen?.FirstOrDefault();
            return (picked, picked == null);   // cancelling the choice cancels the action
        }

        /// <summary>
        /// Cuts text longer than max to its first max characters and appends an ellipsis; text at
        /// or under max is returned unchanged.
        /// </summary>
        private static string Trim(string text, int max) =>
            text.Length > max ? text.Substring(0, max) + "…" : text;
    }

}
