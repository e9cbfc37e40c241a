/*
 * Shapes a notification request with a header, content and Guid-identified buttons, and a response
 * that carries the Guid of a pressed button.
 */
using System;
using System.Collections.Generic;

namespace Plugin.AutoClosing.App.Models
{
    public class NotificationRequest
    {
        public string Header { get; set; }
        public string Content { get; set; }
        public List<Button> Buttons { get; set; }
    }

    public class Button
    {
        public Guid Id { get; set; }
        public string Content { get; set; }
    }

    public class NotificationResponse
    {
        public Guid PressedButtonId { get; set; }
    }
}
