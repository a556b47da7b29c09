/*
 * Runs a twelve-question stress self-assessment, with age and gender fields, inside a scrollable
 * immediate-mode GUI area. InitPage builds the styles, questions and a 14-slot input array, then
 * either loads stored results into review mode or asks the server for the user's test list, and
 * PassUpdate later fetches the newest test and fills it in. LayoutPage computes every row
 * rectangle, and PassOnGUIPage draws editable fields or read-only labels, colours the error row
 * red and scrolls so the focused field can be seen. NavNext checks the answers in row order, stops
 * at the first bad row, and on success scores the answers, sends them and stores them in TestData.
 * All methods share testTextInputs (slots 0–11 answers, 12 age, 13 gender) and errorLine.
 */
using UnityEngine;
using TeldeTix;

public class PagePsychTest : PageBase {

	/// <summary>
	/// Scroll offset of the question area; changed by the mouse wheel, by focus tracking in
	/// PassOnGUIPage and by MakeSureErrorLineIsVisible.
	/// </summary>
	private Vector2 scrollPosition = new Vector2(0.0f, 0.0f);
	private float scrollPercentMainX = 0.9f;		//This is a percentage of the main graphic area for the text scroll box.
	private float scrollPercentMainY = 0.75f;		//This is a percentage of the main graphic area for the text scroll box.
	/// <summary>
	/// Pixel gap between rows; with the 30-pixel line height each row takes 34 pixels.
	/// </summary>
	private float lineSpacing = 4;

	/// <summary>
	/// Also used to measure text in LayoutPage, which sets fixedWidth for a measurement and puts it
	/// back to 0 afterwards.
	/// </summary>
	private TeldeTix.UnityEngine.GUIStyle testTextStyle = new TeldeTix.UnityEngine.GUIStyle();
	/// <summary>
	/// Replaced in every LayoutPage by a copy of the skin's text field style, so this first
	/// instance is only a placeholder.
	/// </summary>
	private TeldeTix.UnityEngine.GUIStyle testTextInputStyle = new TeldeTix.UnityEngine.GUIStyle();
	private string ageText = "My age:";
	private string genderText = "Gender:";

	/// <summary>
	/// Same layout as testTextStyle but red; used for the label of the row named by errorLine.
	/// </summary>
	private TeldeTix.UnityEngine.GUIStyle errorTextStyle = new TeldeTix.UnityEngine.GUIStyle();

	/// <summary>
	/// Index of the field that had focus in the last GUI pass, or -1 for none; a change means focus
	/// has just moved.
	/// </summary>
	private int lastFocusedTextfieldIndex = -1;

	private RollButton submitButton;

	private Rect scrollRect;
	private Rect scrollContentRect;
	private float testLineWidth;
	private float currentY;
	/// <summary>
	/// Both rectangle arrays and testTextInputs hold numQuestions + 2 slots: one per question, then
	/// age, then gender.
	/// </summary>
	private Rect[] testTextRects;
	private string[] testTextInputs;
	private float textInputWidth;
	private Rect[] textInputRects;
	bool inputHasFocus;
	
	private string[] testQuestions;
	private int numQuestions;

	/// <summary>
	/// Age and gender take the two slots right after the questions, 12 and 13 when there are twelve
	/// questions.
	/// </summary>
	private int ageIndex;
	private int sexIndex;

	private string commentText;
	private Rect commentRect;

	/// <summary>
	/// True once stored results are loaded; fields become read-only labels and NavNext lets
	/// navigation through without checking.
	/// </summary>
	private bool review;

	string title;
	float titleY;

	/// <summary>
	/// -1 when no row is flagged, otherwise the first invalid row from 0 to 13; LayoutPage clears
	/// it.
	/// </summary>
	private int errorLine;
	/// <summary>
	/// One-shot request, set by MakeSureErrorLineIsVisible and used up in PassOnGUIPage, to move
	/// keyboard focus to the error row.
	/// </summary>
	private bool setFocusOnErrorLine;


	 
	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
		// Hides every graph layout element, leaving the main area to the questionnaire.
		graphLayout.ShowAllElements(false);

		testTextStyle.font = Calc.DefaultFontProvider.GetFont(14);
		testTextStyle.normal.textColor = new Color(0.0f, 0.0f, 0.0f, 1.0f);
		testTextStyle.clipping = TextClipping.Overflow;
		testTextStyle.alignment = TextAnchor.MiddleLeft;
		testTextStyle.wordWrap = true;

		errorTextStyle.font = Calc.DefaultFontProvider.GetFont(14);
		errorTextStyle.normal.textColor = new Color(1.0f, 0.0f, 0.0f, 1.0f);
		errorTextStyle.clipping = TextClipping.Overflow;
		errorTextStyle.alignment = TextAnchor.MiddleLeft;
		errorTextStyle.wordWrap = true;

		// The age and gender slot indexes follow from this count, so every array below is sized
		// from it.
		numQuestions = 12;
		ageIndex = numQuestions;
		sexIndex = numQuestions + 1;

		testQuestions = new string[numQuestions];
		textInputRects = new Rect[numQuestions + 2];
		testTextRects = new Rect[numQuestions + 2];
		testTextInputs = new string[numQuestions + 2];
		// Starts each input as an empty string so the GUI fields and the Length checks in NavNext
		// never get null.
		for (int i = 0; i < numQuestions + 2; i++) {
			testTextInputs[i] = "";
		}
		// Array index is one below the printed number; NavNext scores by index parity, so
		// reordering questions changes which total they count toward.
		testQuestions[0] = "1. I tend to focus on the negative aspects of the situation, or believe I will fail.";
		testQuestions[1] = "2. I notice my heart beat getting faster.";
		testQuestions[2] = "3. I feel like I have little control over what is happening.";
		testQuestions[3] = "4. My muscles become tense or shaky.";
		testQuestions[4] = "5. I find I worry before a stressful event about how well I will do and/or after the event is over, I replay the situation.";
		testQuestions[5] = "6. I notice I am perspiring.";
		testQuestions[6] = "7. I become upset, distracted or confused by multiple activities or ideas demanding my attention at the same time.";
		testQuestions[7] = "8. I feel knots in my stomach or become nauseous.";
		testQuestions[8] = "9. Emotions prevent me from concentrating on an immediate task.";
		testQuestions[9] = "10. I notice my hands and/or feet become cold.";
		testQuestions[10] = "11. I try to avoid thinking about the situation I am in.";
		testQuestions[11] = "12. I notice my breathing changes.";

		commentText = "(M for male, F for female)";

		// TryFillResults always runs first; the server is asked for the test list only when no
		// local result exists and the client is connected.
		if (!TryFillResults() && SVClient.instance != null && SVClient.instance.IsConnected()) {
			SVClient.instance.SVRequestTestList(ActiveUser.instance.Name, "Stress and Performance: Self-Assessment");
		}
	}
	 
	public override void LayoutPage() {
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
		titleText = "Stress and performance: self-assessment";
		textBoxText = "Sharpen your awareness of how you respond to stress, perform, and manage your attention by taking the " + TeldeTix.Project.Config.Current.ProductName + " Self-Assessment (questionnaire to the right).\n\n" + 
		              "Use the scale below to describe how you feel or respond when you are anxious or pressured.\n\n" +
		              "Scale:\n\n" +
		              "A. Almost always\n" +
		              "B. Often\n" +
		              "C. Sometimes\n" +
		              "D. Almost never";
		// review can become true later through PassUpdate, which also sets guiNeedsLayout, and
		// then this prompt reads as a plain continue.
		MainText = !review ? "Click next to submit" : "Click next to continue";

		// Built fresh from the current skin's text field style on each layout, then given a
		// 16-point white font.
		testTextInputStyle = new TeldeTix.UnityEngine.GUIStyle (GUI.skin.textField);
		testTextInputStyle.font = Calc.DefaultFontProvider.GetFont(16);
		testTextInputStyle.normal.textColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		testTextInputStyle.clipping = TextClipping.Overflow;
		testTextInputStyle.alignment = TextAnchor.MiddleLeft;


		// Any earlier error highlight is cleared whenever the page is laid out again.
		errorLine = -1;
		currentY = titleRect.y + titleRect.height + lineSpacing;
		float edgeMargin = 25;
		float lineHeight = 30;
		scrollRect = Calc.SizeRectInRect(mainTextRect, scrollPercentMainX, scrollPercentMainY);
		Vector2 testSize = testTextStyle.CalcSize(new GUIContent(testQuestions[MaxLine()]));

		// Each question row is 20 pixels narrower than the scroll area.
		testLineWidth = scrollRect.width - 20;
		// Limits question labels to the space right of the 25-pixel answer box; for a 600-pixel
		// scroll area this is 580 − 25 − 10 = 545.
		testTextStyle.fixedWidth = testLineWidth - edgeMargin - 10;	//10 is for the scroll bar margin.
		// Content height is fixed at 14 rows × 34 = 476 pixels, whatever the wrapped question text
		// does.
		currentY = (numQuestions + 2) * (lineHeight + lineSpacing);
		scrollContentRect = new Rect(0, 0, testLineWidth, currentY);
		float y = 0;
		// Row i starts at y = 34 × i, with the answer box at x 0 (25 wide) and the label at x 29;
		// the last question, i = 11, sits at y 374.
		for (int i = 0; i < numQuestions; i++) {
			y = (lineHeight + lineSpacing) * i;

			textInputRects[i] = new Rect(scrollContentRect.x, y, edgeMargin, lineHeight);

			testSize = testTextStyle.CalcSize(new GUIContent(testQuestions[i]));
			testTextRects[i] = new Rect(edgeMargin + 4, y, testSize.x, lineHeight);
		}

		// After the loop y is 374, so the age row lands at 408 and the gender row at 442, whose
		// 30-pixel height ends at 472, inside the 476-pixel content.
		y += lineHeight + lineSpacing;		//This adds space between the test list and age and sex.
		// Age and gender labels are measured at natural width so their input boxes can start 4
		// pixels after the text.
		testTextStyle.fixedWidth = 0;
		testSize = testTextStyle.CalcSize(new GUIContent(ageText));
		testTextRects[ageIndex] = new Rect(scrollContentRect.x, y, testSize.x, lineHeight);
		textInputRects[ageIndex] = new Rect(testSize.x + 4, y, edgeMargin, lineHeight);

		y += lineHeight + lineSpacing;
		testSize = testTextStyle.CalcSize(new GUIContent(genderText));
		testTextRects[sexIndex] = new Rect(scrollContentRect.x, y, testSize.x, lineHeight);
		textInputRects[sexIndex] = new Rect(testSize.x + 4, y, edgeMargin, lineHeight);
		
		// The hint is limited to the width left after the gender label, its box and small margins,
		// and placed at x2 just past the box.
		testTextStyle.fixedWidth = testLineWidth - (edgeMargin + testSize.x + 8 + 10);	//10 is for the scroll bar margin.
		Vector2 commentSize = testTextStyle.CalcSize(new GUIContent(commentText));
		float x2 = testSize.x + edgeMargin + 8;
		commentRect = new Rect(x2, y, commentSize.x, lineHeight);
		testTextStyle.fixedWidth = 0;
	}
	 
	public override void PassOnGUIPage() {
		// The wheel delta is added by hand before the scroll view begins; any clamping is left to
		// GUI.BeginScrollView.
		if( Event.current.type == EventType.ScrollWheel )
		{
			scrollPosition.y += Event.current.delta.y;
		}
		
		// Everything up to EndScrollView at the end of this method is placed in content
		// coordinates, the space of the rectangles built in LayoutPage.
		scrollPosition = GUI.BeginScrollView(scrollRect, scrollPosition, scrollContentRect);

		for (int i = 0; i < numQuestions; i++) {
			//These are the text input fields that are mirrored with the actual answers.
			if (!review) {
				// Field names must stay "input" plus the row index, because the focus code below
				// parses the index back out of the name.
				GUI.SetNextControlName("input" + i);
				// Answers take at most one character; age allows three and gender one.
				testTextInputs[i] = GUI.TextField(textInputRects[i], testTextInputs[i], 1, testTextInputStyle.Internal);
			} else {
				GUI.Label(textInputRects[i], testTextInputs[i], testTextInputStyle.Internal);
			}

			//This labels the text input fields.
			if (i != errorLine) {
				GUI.Label(testTextRects[i], testQuestions[i], testTextStyle.Internal);
			} else {
				GUI.Label(testTextRects[i], testQuestions[i], errorTextStyle.Internal);
			}
		}

		if (ageIndex != errorLine) {
			GUI.Label(testTextRects[ageIndex], ageText, testTextStyle.Internal);
		} else {
			GUI.Label(testTextRects[ageIndex], ageText, errorTextStyle.Internal);
		}
		if (!review) {
			GUI.SetNextControlName("input" + ageIndex);
			testTextInputs[ageIndex] = GUI.TextField(textInputRects[ageIndex], testTextInputs[ageIndex], 3, testTextInputStyle.Internal);
		} else {
			GUI.Label(textInputRects[ageIndex], testTextInputs[ageIndex], testTextInputStyle.Internal);
		}

		// The gender label is never drawn red; when gender is the error row, the hint next to it
		// turns red instead.
		GUI.Label(testTextRects[sexIndex], genderText, testTextStyle.Internal);
		if (!review) {
			GUI.SetNextControlName("input" + sexIndex);
			testTextInputs[sexIndex] = GUI.TextField(textInputRects[sexIndex], testTextInputs[sexIndex], 1, testTextInputStyle.Internal);
		} else {
			GUI.Label(textInputRects[sexIndex], testTextInputs[sexIndex], testTextInputStyle.Internal);
		}

		if (sexIndex != errorLine) {
			GUI.Label(commentRect, commentText, testTextStyle.Internal);
		} else {
			GUI.Label(commentRect, commentText, errorTextStyle.Internal);
		}


		// When focus moves to another field, the view scrolls just enough to show it whole. For
		// example, with a 300-high view at y 0 and the age box at 408–438, 438 > 300, so the
		// scroll becomes 138.
		string focusedControlName = GUI.GetNameOfFocusedControl();
		int currentlyFocusedTextfieldIndex = -1;
		if (focusedControlName != string.Empty && focusedControlName.StartsWith("input")) {
			// Strips the five-character "input" prefix, leaving the row number.
			string numStringName = focusedControlName.Substring(5, focusedControlName.Length - 5);
			if (numStringName != string.Empty && int.TryParse(numStringName, out currentlyFocusedTextfieldIndex)) {
				if (lastFocusedTextfieldIndex != currentlyFocusedTextfieldIndex) {
					//Check to see if this test is visible.
					if (textInputRects[currentlyFocusedTextfieldIndex].y < scrollPosition.y || textInputRects[currentlyFocusedTextfieldIndex].y + textInputRects[currentlyFocusedTextfieldIndex].height > scrollPosition.y + scrollRect.height) {
						//Now test to see if it's below or above the visible scroll area.
						float yTarget = textInputRects[currentlyFocusedTextfieldIndex].y;
						if (textInputRects[currentlyFocusedTextfieldIndex].y + textInputRects[currentlyFocusedTextfieldIndex].height > scrollPosition.y + scrollRect.height) {
							yTarget = textInputRects[currentlyFocusedTextfieldIndex].y + textInputRects[currentlyFocusedTextfieldIndex].height - scrollRect.height;
						}
						scrollPosition.y = yTarget;
					}
				}
			}
		}

		if (setFocusOnErrorLine) {
			// The error row gets focus only when no field was focused before or focus did not
			// change this pass; the request is then cleared so it happens once.
			if (lastFocusedTextfieldIndex < 0 || lastFocusedTextfieldIndex == currentlyFocusedTextfieldIndex) {
				setFocusOnErrorLine = false;
				if (errorLine >= 0) {
					GUI.FocusControl("input" + errorLine);
				}
			}
		}
		
		// Stored after the checks above, so next pass can tell whether focus moved.
		lastFocusedTextfieldIndex = currentlyFocusedTextfieldIndex;

		GUI.EndScrollView();
	}
	
	
	
	
	/// <summary>
	/// Returns the index of the longest question by character count; the strict comparison keeps
	/// the first one on ties, and at least one question must exist.
	/// </summary>
	private int MaxLine() {
		int index = 0;
		int max = testQuestions[0].Length;
		for (int i = 1; i < numQuestions; i++) {
			if (testQuestions[i].Length > max) {
				max = testQuestions[i].Length;
				index = i;
			}
		}
		return index;
	}




	/// <summary>
	/// Returns true when it stops on an invalid row and false otherwise, including after a
	/// successful submit.
	/// </summary>
	public override bool NavNext() {
		// In review, or when the active user has already completed the test, nothing is checked or
		// submitted.
		if (review || ActiveUser.instance.IsPsychTestCompleted()) {
			return false;
		}
		// Without a connected client the answers are neither checked nor submitted.
		if (SVClient.instance == null || !SVClient.instance.IsConnected()) {
			return false;
		}

		// Rows are checked in order and the first failure sets errorLine, scrolls to it and
		// returns.
		errorLine = -1;
		for (int i = 0; i < numQuestions; i++) {
			if (testTextInputs[i].Length != 1) {
				errorLine = i;
				MakeSureErrorLineIsVisible();
				return true;
			}
			char c = testTextInputs[i][0];
			// 'a' + 3 is 'd', so only A–D in either case pass.
			if ((c < 'a' || c > 'a' + 3) && (c < 'A' || c > 'A' + 3)) {
				errorLine = i;
				MakeSureErrorLineIsVisible();
				return true;
			}
		}

		int age = -1;
		
		try {
			// Convert.ToInt32 throws on an empty or non-numeric string, which is reported on the
			// age row; the three-character field caps the value at 999.
			age = System.Convert.ToInt32(testTextInputs[ageIndex]);
		} catch (System.Exception) {
			errorLine = ageIndex;
			MakeSureErrorLineIsVisible();
			return true;
		}

		// A value such as "-5" parses, so negative ages are rejected here; 0 is accepted.
		if (age < 0) {
			errorLine = ageIndex;
			MakeSureErrorLineIsVisible();
			return true;
		}

		if (testTextInputs[sexIndex].Length != 1 || 
		    (testTextInputs[sexIndex][0] != 'F' && testTextInputs[sexIndex][0] != 'M' &&
			testTextInputs[sexIndex][0] != 'f' && testTextInputs[sexIndex][0] != 'm')) {
			errorLine = sexIndex;
			MakeSureErrorLineIsVisible();
			return true;
		}

		if (errorLine >= 0) {
			return true;
		}

		//Submit the test.
		TestData.Questionnaire q = new TestData.Questionnaire();
		// Init runs before any field is set, so the fields below are not overwritten by it.
		q.Init();

		q.testName = "Stress and Performance: Self-Assessment";
		if (SVClient.instance != null && SVClient.instance.IsConnected()) {
			q.userName = SVClient.instance.GetLastUser();
		}
		q.userAge = age;
		q.userSex = testTextInputs[sexIndex][0];
		// Gender is stored in upper case, so a stored result reads back as M or F.
		if (q.userSex == 'm') {
			q.userSex = 'M';
		} else if (q.userSex == 'f') {
			q.userSex = 'F';
		}
		// Local time formatted with the current culture; PassUpdate later sends this string back
		// to request the saved test.
		q.finishTime = System.DateTime.Now.ToString();
		for (int i = 0; i < numQuestions; i++) {
			// Validation guarantees each answer matches one case, so q.data gets exactly one score
			// per question, and q.data[i] below reads the value just added. Scores run A = 4 down
			// to D = 1.
			switch (testTextInputs[i][0]) {
			case 'A':
			case 'a':
				q.data.Add(4);
				break;

			case 'B':
			case 'b':
				q.data.Add(3);
				break;
				
			case 'C':
			case 'c':
				q.data.Add(2);
				break;

			case 'D':
			case 'd':
				q.data.Add(1);
				break;
			}

			// Even indices, meaning the thought questions 1, 3, 5 and so on, sum into COG, and odd
			// indices, the bodily ones, into SOM. Each total ranges from 6 to 24.
			if (i % 2 == 0) {
				q.COG += (int)q.data[i];
			} else {
				q.SOM += (int)q.data[i];
			}
		}

		if (SVClient.instance != null && SVClient.instance.IsConnected()) {
			SVClient.instance.SVSendTestResults(q);
		}

		// Copies age and gender to the active user as well as into the results.
		ActiveUser.instance.SetSex(q.userSex);
		ActiveUser.instance.SetAge(q.userAge);

		// psychTest holds the newest result, which TryFillResults reads, and psychTests gains it
		// as one more entry.
		TestData.psychTest = q;
		TestData.psychTests.Add(q);

		// Called without a null check; this relies on the connection check at the top of the
		// method.
		SVClient.instance.SVAwardBonus("Stress Questionnaire", 100);

		return false;
	}
	
	
	/// <summary>
	/// Fills the inputs from TestData.psychTest when psychTests has entries, mapping scores back to
	/// letters (1 → D … 4 → A); other values leave that field as it was.
	/// </summary>
	protected bool TryFillResults() {
		if (TestData.psychTests.Count > 0) {
			review = true;
			// Row i takes data entry i, so the stored scores must be in question order.
			for (int i = 0; i < TestData.psychTest.data.Count; i++) {
				switch ((int)TestData.psychTest.data[i]) {
				case 1:
					testTextInputs[i] = "D";
					break;

				case 2:
					testTextInputs[i] = "C";
					break;
					
				case 3:
					testTextInputs[i] = "B";
					break;
					
				case 4:					
					testTextInputs[i] = "A";
					break;
				}
			}
			testTextInputs[ageIndex] = TestData.psychTest.userAge.ToString();
			testTextInputs[sexIndex] = TestData.psychTest.userSex.ToString();
		}
		// Returns the review flag, not whether anything was filled just now; once true it stays
		// true.
		return review;
	}
	
	
	/// <summary>
	/// Runs the two-step fetch begun in InitPage: once the test list is back, ask for the newest
	/// test; once that test is back, show it.
	/// </summary>
	public override void PassUpdate() {
		if (SVClient.instance != null && SVClient.instance.IsConnected()) {
			if (SVClient.instance.IsTestListReturned()) {
				if (TestData.psychTests.Count > 0) {
					// Takes the last entry of psychTests and sends its user, test name and finish
					// time as the request key.
					TestData.Questionnaire q = (TestData.Questionnaire)TestData.psychTests[TestData.psychTests.Count - 1];
					SVClient.instance.SVRequestTest(q.userName, q.testName, q.finishTime, true);
				}
			}
			
			if (SVClient.instance.IsTestReturned()) {
				// Fills the fields and switches to review, and sets guiNeedsLayout so the layout,
				// including MainText, can be computed again.
				TryFillResults();
				guiNeedsLayout = true;
			}
		}
	}


	/// <summary>
	/// Scrolls the error row to the top of the view, clamped to the furthest scroll: with 476 of
	/// content and a 300-high view the limit is 176, so the age row at 408 gives 176 and row 2 at
	/// 68 gives 68.
	/// </summary>
	private void MakeSureErrorLineIsVisible() {
		if (errorLine >= 0) {
			// Focus is not moved here; PassOnGUIPage does it in the next GUI pass.
			setFocusOnErrorLine = true;

			//Clamping the y to be within the scroll area.
			float extraHeight = scrollContentRect.height - scrollRect.height;
			if (extraHeight < 0) {
				extraHeight = 0;
			}
			scrollPosition.y = Mathf.Min(textInputRects[errorLine].y, scrollContentRect.y + extraHeight);
		}
	}
}
