/*
 * Holds one chat message as read from or written to JSON, plus computed properties for display
 * bindings. Direction comes from From alone: "parent" in any letter case marks a parent message,
 * and every other value, null included, counts as the child's. Setting the delivery time, the read
 * time or the failure flag also raises change notifications for the derived glyph and color, so
 * bound views refresh. The other properties raise no notifications when set.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace ChatApp
{
    public class ChatMessage : INotifyPropertyChanged
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("from")]
        public string From { get; set; }

        [JsonProperty("senderName")]
        public string SenderName { get; set; }

        [JsonProperty("senderParentId")]
        public string SenderParentId { get; set; }

        /// <summary>
        /// Empty for the child's messages; parent messages show SenderName, or "Parent" when the
        /// name is blank.
        /// </summary>
        [JsonIgnore]
        public string DisplaySender
        {
            get
            {
                if (!IsFromParent) return "";
                return string.IsNullOrWhiteSpace(SenderName) ? "Parent" : SenderName;
            }
        }

        [JsonIgnore]
        public bool ShowSenderLabel
        {
            get { return IsFromParent; }
        }

        [JsonProperty("sentAt")]
        public DateTime SentAtUtc { get; set; }

        private DateTime? _deliveredAtUtc;
        [JsonProperty("deliveredAt")]
        public DateTime? DeliveredAtUtc
        {
            get { return _deliveredAtUtc; }
            set { _deliveredAtUtc = value; OnPropertyChanged(nameof(DeliveredAtUtc)); OnPropertyChanged(nameof(StatusGlyph)); OnPropertyChanged(nameof(StatusColor)); }
        }

        private DateTime? _readAtUtc;
        [JsonProperty("readAt")]
        public DateTime? ReadAtUtc
        {
            get { return _readAtUtc; }
            set { _readAtUtc = value; OnPropertyChanged(nameof(ReadAtUtc)); OnPropertyChanged(nameof(StatusGlyph)); OnPropertyChanged(nameof(StatusColor)); }
        }

        private bool _sendFailed;
        [JsonIgnore]
        public bool SendFailed
        {
            get { return _sendFailed; }
            set { _sendFailed = value; OnPropertyChanged(nameof(SendFailed)); OnPropertyChanged(nameof(StatusGlyph)); OnPropertyChanged(nameof(StatusColor)); }
        }

        [JsonIgnore]
        public string SendError { get; set; }

        /// <summary>
        /// Shown only on the child's own messages and checked in priority order: failure, read,
        /// delivered, then a positive Id. Read and delivered return the same glyph and differ only
        /// through StatusColor.
        /// </summary>
        [JsonIgnore]
        public string StatusGlyph
        {
            get
            {
                if (IsFromParent) return "";
                if (SendFailed) return "!";
                if (ReadAtUtc.HasValue) return "✓✓"; // blue double
                if (DeliveredAtUtc.HasValue) return "✓✓"; // grey double
                if (Id > 0) return "✓"; // single (server has it)
                return "";
            }
        }

        /// <summary>
        /// Unlike StatusGlyph, this ignores direction: failure red wins over read blue, and
        /// everything else is grey.
        /// </summary>
        [JsonIgnore]
        public string StatusColor
        {
            get
            {
                if (SendFailed) return "#B91C1C";
                if (ReadAtUtc.HasValue) return "#34B7F1";
                return "#8696A0";
            }
        }

        [JsonIgnore]
        public bool IsFromParent
        {
            get { return string.Equals(From, "parent", StringComparison.OrdinalIgnoreCase); }
        }

        [JsonIgnore]
        public bool IsFromChild
        {
            get { return !IsFromParent; }
        }

        [JsonIgnore]
        public string DisplayTime
        {
            get
            {
                // The value is converted to the machine's zone before formatting. For example,
                // 14:05 UTC on a machine at UTC+2 shows its time part as 4:05 PM under an en-US
                // culture.
                DateTime local = SentAtUtc.ToLocalTime();
                return local.ToString("MMM d") + " at " + local.ToString("h:mm tt");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name when it is omitted; the setters above pass their
        /// names explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
