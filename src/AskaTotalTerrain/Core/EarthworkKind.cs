namespace AskaTotalTerrain.Core;

/// <summary>What an earthwork makes: a strip that follows the ground, a ramp, or a level platform.</summary>
public enum EarthworkKind
{
    Slope,
    Ramp,
    Level,
}

/// <summary>The outline a Level is laid in.</summary>
public enum LevelShapeKind
{
    Rectangle,
    Oval,
}

/// <summary>Where a cell of a Level oval lies: wholly inside it, wholly outside it, or on its rim.</summary>
public enum LevelCellRole
{
    Inside,
    Outside,
    Rim,
}

/// <summary>The ground's height under a point, where ground is loaded.</summary>
public interface IGroundHeightReader
{
    bool TryGroundHeight(float x, float z, out float height);
}
