using System;
using System.Collections.Generic;
using Tellatia.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Tellatia.Tests
{
    // The UI library's jobs, driven through a stand-in panel the way a player would. Apart from the engine's tests, as
    // one of them sets UISound's bank, which the gallery and the game play through.
    [Collection("Engine")]
    public class UILibraryTests
    {
        readonly Panel m_Panel = new Panel();
        /// <summary>
        /// Panel time in milliseconds; it starts at 0 and only Run moves it.
        /// </summary>
        double m_Ms;

        // Advances panel time in 50 ms frames.
        void Run(double seconds)
        {
            // The end is fixed before the loop, and every step is a whole 50 ms frame, so a
            // duration is rounded up to frames: Run(0.05) from 0 gives one Update at 50, and
            // Run(1) gives twenty.
            for (var end = m_Ms + seconds * 1000; m_Ms < end;)
            {
                m_Ms += 50;
                m_Panel.Update(m_Ms);
            }
        }

        /// <summary>
        /// Sets a fixed height before the element joins the panel's root. Callers that nest several
        /// children pass larger heights (100, 200, 300).
        /// </summary>
        T Add<T>(T element, float height = 40f) where T : VisualElement
        {
            element.style.height = height;
            m_Panel.visualTree.Add(element);
            return element;
        }

        [Fact]
        public void CapsButton_click_runs_its_action_and_shows_capitals()
        {
            int clicks = 0;
            var button = Add(new CapsButton("Craft", () => clicks++));
            m_Panel.Click(button);
            Assert.Equal(1, clicks);
            Assert.Equal("CRAFT", button.Q<CapsLabel>().text);
        }

        [Fact]
        public void HoldToConfirm_confirms_a_full_hold_and_an_early_release_is_only_a_tap()
        {
            var button = Add(new CapsButton("Dismantle") { hold = HoldMode.Short, holdSeconds = 1f });
            double now = 0;
            // The hold reads this closure instead of panel time, so the test sets the hold's clock
            // directly, and Run only gives the panel a frame in which to react.
            button.holdToConfirm.clock = () => now;
            int held = 0;
            button.held += () => held++;
            var cues = new List<string>();
            Action<string, bool> heard = (cue, _) => cues.Add(cue);
            UISound.requested += heard;
            try
            {
                // First press: it goes down at 0 and is released at 1.2, which is past holdSeconds
                // of 1, so held fires once.
                m_Panel.PointerDown(button);
                now = 1.2;
                Run(0.05);
                m_Panel.PointerUp(button);
                Assert.Equal(1, held);

                // Second press: it goes down at 5 and is released at 5.1, only 0.1 s into a 1 s
                // hold, so held stays at 1 and the hold drains back.
                now = 5;
                m_Panel.PointerDown(button);
                now = 5.1;
                m_Panel.PointerUp(button);
                Run(0.05);
            }
            finally
            {
                UISound.requested -= heard;
            }
            Assert.Equal(1, held);
            Assert.Equal(HoldState.Draining, button.holdToConfirm.state);
            // The release reads as a tap; the capture loss that follows it is no cancel.
            Assert.Contains("hold_required", cues);
            Assert.DoesNotContain("hold_cancel", cues);
        }

        [Fact]
        public void DragDropController_drops_on_an_accepting_target_and_a_refusing_one_sends_it_back()
        {
            var root = Add(new VisualElement(), 300f);
            var source = new VisualElement { style = { height = 40f } };
            var accepting = new VisualElement { style = { height = 40f } };
            var refusing = new VisualElement { style = { height = 40f } };
            root.Add(source);
            root.Add(accepting);
            root.Add(refusing);
            source.AddManipulator(new DragSource("ore", () => 3));
            var dropped = new List<object>();
            // The accepting target records the first entry's item, which is the "ore" the source
            // offers.
            accepting.AddManipulator(new DropTarget(_ => DropResult.Accept(), (p, _) => { dropped.Add(p.entries[0].item); return null; }));
            refusing.AddManipulator(new DropTarget(_ => DropResult.Reject("Too big"), (p, _) => { dropped.Add("wrong"); return null; }));
            var controller = DragDropController.Attach(root);
            int cancelled = 0;
            controller.cancelled += _ => cancelled++;

            // The same press, move and release runs against each target in turn, and Run(0.5)
            // gives the panel half a second before the next drag starts.
            foreach (var target in new[] { accepting, refusing })
            {
                m_Panel.PointerDown(source);
                m_Panel.PointerMove(target);
                Assert.Equal(DragState.Dragging, controller.state);
                m_Panel.PointerUp(target);
                Run(0.5);
            }

            // Only the accepting target's drop handler ran. The refused drop shows up as one
            // cancelled event, and the controller ends Idle.
            Assert.Equal(new object[] { "ore" }, dropped);
            Assert.Equal(1, cancelled);
            Assert.Equal(DragState.Idle, controller.state);
        }

        [Fact]
        public void TabBar_click_shows_the_matching_page_of_its_TabPages()
        {
            var pages = Add(new TabPages { name = "pages" }, 100f);
            for (int i = 0; i < 3; i++) pages.Add(new VisualElement());
            var bar = new TabBar { pages = "pages" };
            for (int i = 0; i < 3; i++)
            {
                var tab = new Button { text = "Tab " + i };
                tab.AddToClassList(TabBar.tabUssClassName);
                bar.Add(tab);
            }
            Add(bar);

            // Clicks the third tab (index 2), so only the third page is left visible.
            m_Panel.Click(bar.tabs[2]);

            Assert.Equal(2, bar.selectedIndex);
            Assert.Equal(new[] { true, true, false }, new[] { UIMotion.IsHidden(pages[0]), UIMotion.IsHidden(pages[1]), UIMotion.IsHidden(pages[2]) });
            Assert.True(bar.tabs[2].ClassListContains(TabBar.activeTabUssClassName));
        }

        [Fact]
        public void CycleButton_steps_forward_on_click_and_back_on_right_click()
        {
            // The choices are a comma-separated string: two clicks step from Low through Mid to
            // High, and a right click steps back to index 1.
            var cycle = Add(new CycleButton { choices = "Low, Mid, High" });
            m_Panel.Click(cycle);
            m_Panel.Click(cycle);
            Assert.Equal("High", cycle.value);
            m_Panel.Click(cycle, (int)MouseButton.RightMouse);
            Assert.Equal(1, cycle.index);
        }

        [Fact]
        public void StatBar_readout_follows_value_and_a_snap_cancels_the_running_tween()
        {
            var bar = Add(new StatBar { max = 120f, value = 30f });
            var readout = bar.Q<Label>(className: StatBar.valueUssClassName);
            Assert.Equal("30/120", readout.text);

            // Worked case: the value tweens toward 60, and 0.1 s later it is set straight to 90.
            // After another second the bar shows 90, and 90/120 reads as 75%.
            bar.readout = BarReadout.Percent;
            bar.SetValue(60f);
            Run(0.1);
            bar.value = 90f;
            Run(1);
            Assert.Equal(90f, bar.displayedValue);
            Assert.Equal("75%", readout.text);
        }

        [Fact]
        public void ToastStack_keeps_four_and_dismisses_them_after_their_time()
        {
            var stack = Add(new ToastStack(), 200f);
            // The stack takes five toasts but keeps four, and the oldest, "Toast 0", is the one
            // gone. Titles are compared in capitals.
            for (int i = 0; i < 5; i++) stack.Push("Toast " + i);
            Run(1);
            Assert.Equal(4, stack.count);
            Assert.DoesNotContain(stack.Query<Toast>().ToList(), t => t.title == "TOAST 0");

            Run(5);
            Assert.Equal(0, stack.count);
        }

        [Fact]
        public void UISound_drops_a_repeat_inside_the_cooldown()
        {
            // Worked case with a 0.1 s cooldown: play at 10, then a repeat 0.05 s later is
            // dropped, then a play at 10.2 (0.2 s after the first) is heard.
            var bank = ScriptableObject.CreateInstance<UISoundBank>();
            bank.entries.Add(new UISoundBank.Entry { eventName = "press", clips = new[] { new AudioClip() }, cooldown = 0.1f });
            double now = 10;
            // Keeps the current clock so the finally block can restore it; the bank is set back to
            // null there.
            var clock = UISound.clock;
            var sounded = new List<bool>();
            Action<string, bool> heard = (_, played) => sounded.Add(played);
            UISound.bank = bank;
            UISound.clock = () => now;
            UISound.requested += heard;
            try
            {
                UISound.Play("press");
                now = 10.05;
                UISound.Play("press");
                now = 10.2;
                UISound.Play("press");
            }
            finally
            {
                UISound.requested -= heard;
                UISound.clock = clock;
                UISound.bank = null;
            }
            Assert.Equal(new[] { true, false, true }, sounded);
        }

        [Fact]
        public void UISoundPlayer_a_cut_loops_handle_leaves_the_voice_that_took_its_place()
        {
            var player = new GameObject("ui-sound").AddComponent<UISoundPlayer>();
            player.Initialize(1, null);
            // Both loops share the event name "hold_loop", so the second takes over the voice. The
            // first handle's SetPitch and Stop then leave the second playing and the player's
            // AudioSource pitch at 1.
            var first = player.PlayLoop("hold_loop", new AudioClip(), 1f, 1f, 1f);
            var second = player.PlayLoop("hold_loop", new AudioClip(), 1f, 1f, 1f);
            first.SetPitch(2f);
            first.Stop();
            Assert.Equal((false, true, 1f), (first.isPlaying, second.isPlaying, player.GetComponent<AudioSource>().pitch));
            // Destroys the test object at once so it does not outlive the test.
            UnityEngine.Object.DestroyImmediate(player.gameObject);
        }
    }
}
