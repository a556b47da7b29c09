/*
 * Builds the two navigation bars that this factory hands out. The vertical bar has a single about
 * button and a radio group for picking difficulty. The horizontal bar holds the external buttons;
 * its constructor hides all but quit, and back is shown or hidden again on every GUI pass
 * depending on the navigator's current page. The difficulty choice is kept in static state shared
 * by every vertical bar instance. The radio group, the DifficultyIndex property and the active
 * user's difficulty level are kept in step no matter which of them changes first.
 */
using System;
using UnityEngine;

public partial class MMHPIComponentFactory : MMComponentFactory
{
    /// <summary>
    /// Class which represents vertical navigation bar.
    /// </summary>
    public class MMHPIVerticalNavBar : MMVerticalNavBar
    {
        /// <summary>
        /// Values 0 to 3 follow the order of difficultyTitles and are cast straight to
        /// ActiveUser.DifficultyLevel in ApplyDifficulty, so reordering either list changes which
        /// level each radio button selects. Count is the number of real levels, not a level itself.
        /// </summary>
        public enum DifficultyEnum
        {
            Beginner = 0,
            Standard = 1,
            Challenging = 2,
            Expert = 3,
            Count = 4
        }
        /// <summary>
        /// Static, so every vertical bar instance shares one radio group. The constructor fills it
        /// only while it is still empty, which stops a second instance from adding the titles
        /// twice.
        /// </summary>
        protected static ToggleContainer radioButtons = new ToggleContainer();
        /// <summary>
        /// Shared current difficulty, starting at Standard (1). It is both the active radio index
        /// and the value cast to the user's difficulty level.
        /// </summary>
        private static int difficultyIndex = (int)DifficultyEnum.Standard;
        /// <summary>
        /// Radio labels in DifficultyEnum order; the constructor adds one radio item per entry.
        /// </summary>
        protected static readonly string[] difficultyTitles = new string[]{
            "Beginner"
            , "Standard"
            , "Challenging"
            , "Expert"
        };

        /// <summary>
        /// Passed to the base bar as its button titles; index 0 must stay in line with
        /// ButtonEnum.About for OnButtonClicked to react.
        /// </summary>
        protected static readonly string[] buttonTitles = new string[]{
            "about"
            };

        public enum ButtonEnum
        {
            About = 0,
            Count
        }

        /// <summary>
        /// Handle of the open about message box, or null when none is shown. While it is non-null,
        /// a second dialog cannot be opened and LayoutAboutDialog has something to place.
        /// </summary>
        private GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> aboutWnd;

        /// <summary>
        /// The setter acts only on a real change: it moves the radio selection and pushes the level
        /// to the active user, so assigning the current value does nothing. No range check is made.
        /// </summary>
        public static int DifficultyIndex
        {
            get
            {
                return difficultyIndex;
            }
            set
            {
                if (difficultyIndex != value)
                {
                    difficultyIndex = value;
                    radioButtons.ActiveButtonIndex = difficultyIndex;
                    ApplyDifficulty();
                }
            }
        }

        /// <summary>
        /// Order matters here. The radio group is filled and its selection synced before
        /// ApplyDifficulty runs, so each newly built bar reasserts the shared difficulty on the
        /// active user.
        /// </summary>
        public MMHPIVerticalNavBar() : base(buttonTitles)
        {
            background = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMTopLeftBackground2");
            if (difficultyTitles != null)
            {
                if (radioButtons.ItemCount() == 0)
                {
                    for (int i = 0; i < difficultyTitles.Length; i++)
                    {
                        radioButtons.AddItem(difficultyTitles[i]);
                    }
                }
                radioButtons.ActiveButtonIndex = difficultyIndex;
            }
            ApplyDifficulty();
        }

        protected override void Layout()
        {
            base.Layout();

            int screenHeightMM = WindowLayout.Instance.GetStandardHeight();

            // Position the radio buttons.
            float buttonsTop = textRect.y + textRect.height + 20;
            float backgroundTop = this.buttonBackgroundRect.y;
            float bh = buttonHeightPercent * screenHeightMM;

            // Keeps the radio group clear of the button background by moving it up when it would
            // start too low. Example: a background top of 600 with bh 40 and four items gives a
            // limit of 440, so a computed top of 470 becomes 440 while 400 stays as it is.
            if (buttonsTop > backgroundTop - (bh * radioButtons.ItemCount()))
            {
                buttonsTop = backgroundTop - (bh * radioButtons.ItemCount());
            }

            radioButtons.Layout(new Vector2(bounds.x, buttonsTop), new Vector2(bounds.width, bh));

            LayoutAboutDialog();
        }

        private void LayoutAboutDialog()
        {
            if (aboutWnd == null)
            {
                return;
            }

            // Both sizes are screen-relative. On a 1280 by 720 screen the two values are 1024 and
            // 480, and the rect below is centred at ((1280-1024)/2, (720-480)/2) = (128, 120).
            float aboutHeight = Screen.width / 1.25f;
            float aboutWidth = Screen.height / 1.5f;

            aboutWnd.ParentRect = new Rect((Screen.width - aboutHeight) / 2, (Screen.height - aboutWidth) / 2, aboutHeight, aboutWidth);
        }

        protected override void PassOnGUI()
        {
            base.PassOnGUI();
            if (aboutWnd != null)
            {
				// Unknown means no button has been pressed yet. Any other result drops the handle,
				// so the next about click opens a fresh dialog.
				if (aboutWnd.Value != DialogWindow.ButtonType.Unknown)
				{
	                aboutWnd = null;
				}
            }
        }

        protected override void DrawButtons()
        {

            base.DrawButtons();

            // Draw radio buttons.
            radioButtons.RenderGUI();
            // Picks up a choice the user made while the radio group was rendering and forwards it
            // to the active user. The comparison keeps ApplyDifficulty from running on every
            // frame.
            if (radioButtons.ActiveButtonIndex != difficultyIndex)
            {
                difficultyIndex = radioButtons.ActiveButtonIndex;
                ApplyDifficulty();
            }
        }

        protected override void OnButtonClicked(int buttonIndex)
        {
            if (buttonIndex == (int)ButtonEnum.About)
            {
                if (aboutWnd == null)
                {
                    aboutWnd = GUIUtilities.Instance.MessageBox("About",
                        "© 2009-2015 Northwind Labs Inc. Alive is a trademark of Northwind Labs Inc. All rights reserved. Manufactured under license from Quantum Intech, Inc. Quantum Intech and the Quantum Intech logo are trademarks of Quantum Intech, Inc. in the U.S. and other countries. HeartMath and the HeartMath logo are trademarks or registered trademarks of the Institute of HeartMath in the U.S. and other countries. All other trademarks belong to their respective owners. Coherence algorhithms contained within this product licensed from and © 1999-2010 Quantum Intech, Inc, with all rights reserved, and are protected by the following patents in the US: 6,358,201; 7,117,032; 7,163,512; and 7,462,151. Other patents include: European Union 1156851; Canada 2,365,032; Australia 770323; China ZL00807109.8; Hong Kong HK1042056; Japan 4410234; Korea 10-0616370",
                        DialogWindow.Type.OK,
                        GUIUtilities.DialogWindowModalityClass.Low, true
                        );
                    LayoutAboutDialog();
                }
            }
        }

        private static void ApplyDifficulty()
        {
            // Direct cast, which relies on difficulty indices and DifficultyLevel values matching
            // one to one.
            ActiveUser.DifficultyLevel difficultyLevel = (ActiveUser.DifficultyLevel)difficultyIndex;
            ActiveUser.instance.CurrentDifficultyLevel = difficultyLevel;
        }
    }

    /// <summary>
    /// Class which represents horizontal navigation bar.
    /// </summary>
    protected class MMHPIHorizontalNavBar : MMHorizontalNavBar
    {
        protected static readonly string[] buttonTitles = new string[]{
            "about ease"
            , "install half life 2"
            , "forum"
            , "back"
            , "quit"
        };

        public enum ButtonEnum
        {
            AboutEase = 0,
            InstallHL2 = 1,
            Forum = 2,
            Back = 3,
            Quit = 4,
            Count
        }

        public MMHPIHorizontalNavBar() : base(buttonTitles, false)
        {
            // The three leading buttons start hidden, and back is turned on or off by PassOnGUI on
            // each pass. Back and quit get the same font size and padding so that they look alike.
            buttons[(int)ButtonEnum.AboutEase].Visible = false;
            buttons[(int)ButtonEnum.InstallHL2].Visible = false;
            buttons[(int)ButtonEnum.Forum].Visible = false;
            buttons[(int)ButtonEnum.Back].Visible = false;
            buttons[(int)ButtonEnum.Back].FontSize = 22;
            buttons[(int)ButtonEnum.Back].TitleLeftPadding = 15;
            buttons[(int)ButtonEnum.Quit].FontSize = 22;
            buttons[(int)ButtonEnum.Quit].TitleLeftPadding = 15;
        }

        protected override void OnButtonClicked(int buttonIndex)
        {
            // Only back and quit are handled; any other index falls through the switch and does
            // nothing.
            switch ((ButtonEnum)buttonIndex)
            {
                case ButtonEnum.Back:
                    MainMenuNav.instance.Open(MainMenuNav.MMPage.MainMenu);
                    break;
                case ButtonEnum.Quit:
                    SVClient.ShutDown();
                    break;
            }
        }

        protected override void PassOnGUI()
        {
            base.PassOnGUI();
            // The back button is shown everywhere but on the main menu.
            if (MainMenuNav.instance.GetCurrentPage() != MainMenuNav.MMPage.MainMenu)
            {
                buttons[(int)ButtonEnum.Back].Visible = true;
                // needsLayout is raised on every pass while away from the main menu and lowered on
                // the main menu.
                needsLayout = true;
            }
            else
            {
                buttons[(int)ButtonEnum.Back].Visible = false;
                needsLayout = false;
            }
        }
    }
}
