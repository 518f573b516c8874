namespace SolriRen;

public enum PlayerSurfaceMode
{
    Empty,
    SeriesPreview,
    EpisodePreview,
    Playing
}
