// Stand-in for the Android host: the AndroidX pieces (AppCompatActivity, NotificationCompat,
// ContextCompat).
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;

namespace AndroidX.AppCompat.App
{
    public partial class AppCompatActivity : Android.App.Activity { }
}

namespace AndroidX.Core.App
{
    public static partial class NotificationCompat
    {
        public partial class Builder : Java.Lang.Object
        {
            readonly string channelId;
            string title, text;
            int defaults, icon, color;
            bool autoCancel;
            PendingIntent intent;

            public Builder(Context context, string channelId) => this.channelId = channelId;
            public Builder SetContentTitle(string title) { this.title = title; return this; }
            public Builder SetContentText(string text) { this.text = text; return this; }
            public Builder SetDefaults(int defaults) { this.defaults = defaults; return this; }
            public Builder SetAutoCancel(bool autoCancel) { this.autoCancel = autoCancel; return this; }
            public Builder SetContentIntent(PendingIntent intent) { this.intent = intent; return this; }
            public Builder SetSmallIcon(int icon) { this.icon = icon; return this; }
            public Builder SetColor(int argb) { color = argb; return this; }
            public Notification Build() => new Notification
            {
                ChannelId = channelId, Title = title, Text = text, Defaults = defaults, AutoCancel = autoCancel,
                ContentIntent = intent, SmallIcon = icon, Color = color,
            };
        }
    }

    public sealed class NotificationManagerCompat : Java.Lang.Object
    {
        readonly NotificationManager manager;
        NotificationManagerCompat(NotificationManager manager) => this.manager = manager;
        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat((NotificationManager)context.GetSystemService(Context.NotificationService));
        public void Notify(int id, Notification notification) => manager.Notify(id, notification);
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        /// <summary>The ARGB value of the &lt;color&gt; in Resources/values*/*.xml named by the app's Resource.Color id.</summary>
        public static int GetColor(Context context, int id)
        {
            var package = context.Resources.Package;
            var name = package.ResourceName("Color", id);
            // Folders are read shortest name first, so plain values wins over qualified ones such
            // as values-night; Android instead picks the folder that matches the current
            // configuration.
            var value = (Directory.Exists(package.ResourcesDir) ? Directory.GetDirectories(package.ResourcesDir, "values*") : new string[0])
                .OrderBy(d => d.Length).SelectMany(d => Directory.GetFiles(d, "*.xml"))
                .SelectMany(f => XDocument.Load(f).Root.Elements("color")).FirstOrDefault(c => (string)c.Attribute("name") == name)?.Value.Trim()
                ?? throw new Android.Content.Res.Resources.NotFoundException($"Resource ID #0x{id:x} (color {name ?? "?"}) not found");
            var argb = Convert.ToUInt32(value.TrimStart('#'), 16);
            return (int)(value.Length == 7 ? argb | 0xFF000000 : argb);
        }
    }
}
