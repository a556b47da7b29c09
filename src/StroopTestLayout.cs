/*
 * Hosts a Stroop test page inside the mini-game graphs layout. Start, update, layout and draw each
 * call the base class first and then the page, which is laid out in mainContentRect.
 */
using UnityEngine;

public class StroopTestLayout : MiniGameGraphsLayout {

	private PageStroopTest stroopTest;

	protected override void OnStart() {
		base.OnStart();
		this.stroopTest = new PageStroopTest();
		this.stroopTest.InitPage();
	}

	protected override void OnUpdate() {
		base.OnUpdate();
		this.stroopTest.PassUpdate();
	}

	protected override void LayoutGUI() {
		base.LayoutGUI();
		this.stroopTest.LayoutPage(mainContentRect);
	}

	protected override void OnDrawGUI() {
		base.OnDrawGUI();
		this.stroopTest.PassOnGUIPage();
	}
}
