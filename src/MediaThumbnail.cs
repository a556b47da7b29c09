/// <summary>
/// A titled thumbnail that opens a game with its stored parameters once the base class has drawn it
/// and left it in the Active state.
/// </summary>
public class MediaThumbnail : TitledThumbnail
{
    private Game.Parameters<Game.IRunnable> gameParameters;

    public MediaThumbnail(Game.Parameters<Game.IRunnable> gameParameters, string _title, string pathToThumbnailImage, string _toolTip)
      : base(_title, pathToThumbnailImage, _toolTip)
    {
        this.gameParameters = gameParameters;
    }

    protected override void PassOnGUI()
    {
        base.PassOnGUI();
        if (state != State.Active)
            return;
        Game.Open(gameParameters);
    }

    /// <summary>
    /// Lets callers read and replace the inherited title field.
    /// </summary>
    public string Title
    {
        get => title;
        set => title = value;
    }
}
