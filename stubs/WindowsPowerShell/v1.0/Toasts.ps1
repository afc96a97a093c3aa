# Part of the Windows PowerShell stand-in: the Windows toast types a script uses. Where Windows would
# show the toast, Show prints the link its click opens (the toast's launch attribute).
Add-Type -TypeDefinition @'
namespace Windows.Data.Xml.Dom {
    public class XmlDocument {
        public readonly System.Xml.XmlDocument Document = new System.Xml.XmlDocument();
        public void LoadXml(string xml) { Document.LoadXml(xml); }
    }
}
namespace Windows.UI.Notifications {
    public class ToastNotification {
        public readonly Windows.Data.Xml.Dom.XmlDocument Content;
        public ToastNotification(Windows.Data.Xml.Dom.XmlDocument content) { Content = content; }
    }
    public class ToastNotifier {
        public void Show(ToastNotification toast) { System.Console.WriteLine(toast.Content.Document.DocumentElement.GetAttribute("launch")); }
    }
    public static class ToastNotificationManager {
        public static ToastNotifier CreateToastNotifier(string application) { return new ToastNotifier(); }
    }
}
'@
