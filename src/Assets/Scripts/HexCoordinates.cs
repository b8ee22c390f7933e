using UnityEngine;

[System.Serializable]
public struct HexCoordinates
{
    [SerializeField] private int q;  // column
    [SerializeField] private int r;  // row
    
    // Additional third axis is calculated, not stored
    public int Q => q;
    public int R => r;
    /// <summary>
    /// Cube coordinates always sum to zero. For example, q = 2 and r = -1 give s = -1.
    /// </summary>
    public int S => -q - r;
    
    public HexCoordinates(int q, int r)
    {
        this.q = q;
        this.r = r;
    }
    
    public override string ToString()
    {
        return $"({q},{r})";
    }
    
    // Required for equality comparison
    public override bool Equals(object obj)
    {
        if (!(obj is HexCoordinates))
            return false;
            
        HexCoordinates coordinates = (HexCoordinates)obj;
        return q == coordinates.q && r == coordinates.r;
    }
    
    // Required when overriding Equals
    public override int GetHashCode()
    {
        // For example, (1,2) hashes to 33. Collisions such as (0,31) and (1,0), which both give
        // 31, are settled by Equals.
        return q * 31 + r;
    }
}
