/// <summary>
/// Caret variant whose constructor raises the height fraction from 0.013 to 0.04.
/// </summary>
public class LargeCaret : Caret {
    protected LargeCaret() {
        caretPercentY = 0.04f;
        
    }
}
