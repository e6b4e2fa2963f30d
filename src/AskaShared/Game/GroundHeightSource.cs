namespace AskaShared.Game
{
    /// <summary>
    /// The ground's height at a world x and z. Returns false where no ground is loaded under the
    /// point, and the height is then not to be used.
    /// </summary>
    public delegate bool GroundHeightSource(float x, float z, out float height);
}
