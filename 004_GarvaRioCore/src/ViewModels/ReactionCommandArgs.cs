using Telnotor.Common.Models;

namespace GarvaRio.Core.ViewModels;

/// <summary>The parameter of <c>ChatViewModel.ReactCommand</c>: which message, which emoji.</summary>
public sealed record ReactionCommandArgs(ChatMessage Message, string Emoji);
