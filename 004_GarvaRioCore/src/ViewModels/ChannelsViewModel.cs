using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telnotor.Common.Models;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.ViewModels
{
    /// <summary>
    /// The "Channels" screen. Lists every active channel on the server with Join/Leave,
    /// and lets the user create one. It talks to <see cref="IChatService"/> and raises a
    /// <see cref="MembershipChanged"/> event so the shell can refresh the conversation list;
    /// it does not touch the conversations list itself.
    /// </summary>
    public class ChannelsViewModel : ViewModelBase
    {
        private readonly IChatService _chat;

        public ChannelsViewModel(IChatService chat)
        {
            _chat = chat;

            // Join and Leave share one method. The parameter is the tapped row, and a null row
            // does nothing.
            JoinCommand = new AsyncRelayCommand<ChannelInfo?>(c => SetMembershipAsync(c, join: true));
            LeaveCommand = new AsyncRelayCommand<ChannelInfo?>(c => SetMembershipAsync(c, join: false));
            CreateCommand = new AsyncRelayCommand(CreateAsync);

            // HasNone is computed, so it needs a notification on every collection change,
            // including the Clear and each Add during a reload.
            Channels.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNone));
        }

        public ObservableCollection<ChannelInfo> Channels { get; } = new();

        /// <summary>Fired after a join or leave succeeds, so the shell can pull the updated
        /// conversation list. The flag is <c>true</c> for a join, <c>false</c> for a leave.</summary>
        public event Action<ChannelInfo, bool>? MembershipChanged;

        public bool HasNone => Channels.Count == 0;

        private bool _canCreate;
        /// <summary>Whether the Create section is shown — the caller has the create capability.</summary>
        public bool CanCreate { get => _canCreate; private set { _canCreate = value; OnPropertyChanged(nameof(CanCreate)); } }

        private string _newName = "";
        public string NewName { get => _newName; set { _newName = value; OnPropertyChanged(nameof(NewName)); } }

        private string _newDescription = "";
        public string NewDescription { get => _newDescription; set { _newDescription = value; OnPropertyChanged(nameof(NewDescription)); } }

        private bool _newIsAnnouncement;
        public bool NewIsAnnouncement { get => _newIsAnnouncement; set { _newIsAnnouncement = value; OnPropertyChanged(nameof(NewIsAnnouncement)); } }

        private string? _message;
        /// <summary>Feedback line shown to the user.</summary>
        public string? Message
        {
            get => _message;
            // HasMessage is derived from this field, so it is raised here too.
            private set { _message = value; OnPropertyChanged(nameof(Message)); OnPropertyChanged(nameof(HasMessage)); }
        }
        public bool HasMessage => !string.IsNullOrEmpty(_message);

        /// <summary>Join / Leave acts on exactly the row you tapped.</summary>
        public IAsyncRelayCommand<ChannelInfo?> JoinCommand { get; }
        public IAsyncRelayCommand<ChannelInfo?> LeaveCommand { get; }
        public IAsyncRelayCommand CreateCommand { get; }

        public async Task LoadAsync()
        {
            try
            {
                var list = await _chat.GetChannelsAsync();
                // A null result means the server offers no channels, which is different from an
                // empty list. The current rows and CanCreate are left as they were.
                if (list == null)
                {
                    Message = "Channels aren't available yet on your company's server.";
                    return;
                }
                CanCreate = list.CanCreate;
                // A reload replaces every row. Message is set only when the list is empty, so a
                // join or create confirmation survives the reload.
                Channels.Clear();
                foreach (var c in list.Channels) Channels.Add(c);
                if (Channels.Count == 0)
                    Message = list.CanCreate ? "No channels yet. Create one below." : "No channels yet. Your administrator can create them.";
            }
            catch (Exception)
            {
                Message = "Channels could not be loaded. Check the connection and try again.";
            }
        }

        private async Task SetMembershipAsync(ChannelInfo? channel, bool join)
        {
            if (channel == null) return;
            try
            {
                var r = join ? await _chat.JoinChannelAsync(channel.Id) : await _chat.LeaveChannelAsync(channel.Id);
                if (r == null) { Message = "Channels aren't available yet on your company's server."; return; }
                // The server's error text is shown as it is. A null error hides the feedback line,
                // because HasMessage is false.
                if (!r.Ok) { Message = r.Error; return; }

                Message = join ? $"You joined #{channel.Name}. It is in your chat list." : $"You left #{channel.Name}.";
                // The event fires before the reload. If the reload fails, Message is replaced with
                // its error, but the shell has already been told.
                MembershipChanged?.Invoke(channel, join);
                await LoadAsync();
            }
            catch (Exception)
            {
                Message = "That didn't work. Check the connection and try again.";
            }
        }

        private async Task CreateAsync()
        {
            try
            {
                var r = await _chat.CreateChannelAsync(NewName, NewDescription, NewIsAnnouncement);
                if (r == null) { Message = "Channels aren't available yet on your company's server."; return; }
                if (!r.Ok) { Message = r.Error; return; }

                // Built locally from the inputs because the result carries only an id. A missing
                // id becomes Guid.Empty. The name is trimmed, a leading '#' is removed, and it is
                // trimmed again, so " # sales " becomes "sales".
                var created = new ChannelInfo
                {
                    Id = r.Id ?? Guid.Empty,
                    Name = NewName.Trim().TrimStart('#').Trim(),
                    IsAnnouncement = NewIsAnnouncement,
                    IsMember = true,
                };
                Message = $"#{created.Name} is ready. It is in your chat list; people can join it from Channels.";
                // The inputs are cleared only on success, so a failed create keeps what the user
                // typed.
                NewName = "";
                NewDescription = "";
                NewIsAnnouncement = false;
                MembershipChanged?.Invoke(created, true);
                await LoadAsync();
            }
            catch (Exception)
            {
                Message = "The channel could not be created. Check the connection and try again.";
            }
        }

        /// <summary>
        /// Shapes a channel like a conversation row, so the shell's existing "open a
        /// conversation" path handles it unchanged. The id is the channel's own id.
        /// </summary>
        public static ChatUser RowFor(ChannelInfo c, bool createdByMe) => new()
        {
            Id = c.Id,
            DisplayName = c.Name,
            Email = $"group_{c.Id}@internal",
            IsGroup = true,
            IsChannel = true,
            IsAnnouncement = c.IsAnnouncement,
            CanPost = !c.IsAnnouncement || createdByMe,
            Status = Telnotor.Common.enums.UserStatus.Offline,
        };
    }
}
