// Stand-in for BoneLib (the game's modding library): the local player, BoneMenu pages whose elements
// the host finds by path and presses, and notifications shown as the head subtitle.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; internal set; }
    }
}

namespace BoneLib.BoneMenu
{
    public class Element
    {
        internal Action press;
        internal Element(string name) { ElementName = name; }
        public string ElementName { get; }
    }

    public sealed class FunctionElement : Element
    {
        internal FunctionElement(string name) : base(name) { }
    }

    public sealed class BoolElement : Element
    {
        internal BoolElement(string name) : base(name) { }
        public bool Value { get; internal set; }
    }

    public sealed class EnumElement : Element
    {
        internal EnumElement(string name) : base(name) { }
        public Enum Value { get; internal set; }
    }

    public sealed class PageLinkElement : Element
    {
        internal PageLinkElement(Page page) : base(page.Name) { LinkedPage = page; }
        public Page LinkedPage { get; }
    }

    public sealed class Page
    {
        private Page(string name) { Name = name; }
        public static Page Root { get; } = new Page("Root");
        public string Name { get; }
        public List<Element> Elements { get; } = new List<Element>();

        /// <summary>
        /// The color argument is ignored in this stub, here and in the other Create methods, while
        /// BoneLib uses it to color the element in the menu.
        /// </summary>
        public Page CreatePage(string name, Color color) => Add(new PageLinkElement(new Page(name))).LinkedPage;

        public FunctionElement CreateFunction(string name, Color color, Action callback) =>
            Add(new FunctionElement(name) { press = callback });

        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback)
        {
            BoolElement element = new BoolElement(name) { Value = startingValue };
            element.press = () => callback(element.Value = !element.Value);
            return Add(element);
        }

        public EnumElement CreateEnum(string name, Color color, Enum startingValue, Action<Enum> callback)
        {
            EnumElement element = new EnumElement(name) { Value = startingValue };
            element.press = () =>
            {
                Array values = Enum.GetValues(startingValue.GetType());
                int next = (Array.IndexOf(values, element.Value) + 1) % values.Length;
                callback(element.Value = (Enum)values.GetValue(next));
            };
            return Add(element);
        }

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }

        /// <summary>
        /// The host's part: finds the element at a path of names below this page, such as
        /// "BoneCap/Settings/Debug Mode", and presses it. False when there is no such element.
        /// </summary>
        public bool Press(string path)
        {
            Page page = this;
            string[] names = path.Split('/');
            for (int i = 0; i < names.Length; i++)
            {
                Element element = page?.Elements.Find(e => e.ElementName == names[i]);
                if (element == null) return false;
                if (i == names.Length - 1) element.press?.Invoke();
                page = (element as PageLinkElement)?.LinkedPage;
            }
            return true;
        }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public NotificationType Type { get; set; }
        public float PopupLength { get; set; } = 2f;
        public bool ShowTitleOnPopup { get; set; }
    }

    public static class Notifier
    {
        /// <summary>Logs the notification and shows its message as the head subtitle.</summary>
        public static void Send(Notification notification)
        {
            // Title shows only in this log line, and PopupLength and ShowTitleOnPopup are ignored:
            // BoneLib pops up a notification for PopupLength seconds, while this stub writes the
            // message to the head subtitle and leaves it shown.
            MelonLogger.Msg($"[{notification.Type}] {notification.Title}: {notification.Message}");
            HeadTitles titles = TutorialRig.Instance?.headTitles;
            if (titles == null) return;
            titles._string_SubTitle = titles.text_SubTitle.text = notification.Message;
            titles.headFollower.gameObject.SetActive(true);
        }
    }
}
