using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;
using Xunit;

// The engine and the game's singletons are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BudgetWarfare.Tests
{
    public class HexGridTests
    {
        [Fact]
        public void AwakeBuildsOneCellPerTileWithItsTypeAndSixAxialNeighbours()
        {
            Engine.Reset();
            HexGrid grid = null;
            TileBase grass = new TileBase();
            TileBase rocks = new TileBase();
            SceneManager.RegisterScene(0, () =>
            {
                GameObject gridObject = new GameObject("Grid");
                Tilemap water = new GameObject("Water").AddComponent<Tilemap>();
                Tilemap hill = new GameObject("Hill").AddComponent<Tilemap>();
                Tilemap empty = new GameObject("Empty").AddComponent<Tilemap>();
                Tilemap ground = new GameObject("Base").AddComponent<Tilemap>();
                for (int x = 0; x < 3; x++)
                {
                    for (int y = 0; y < 3; y++)
                        ground.SetTile(new Vector3Int(x, y, 0), grass);
                }
                ground.SetTile(new Vector3Int(2, 2, 0), null);
                water.SetTile(new Vector3Int(2, 2, 0), grass);
                ground.SetTile(new Vector3Int(0, 0, 0), rocks);
                ground.SetTile(new Vector3Int(1, 0, 0), null);
                hill.SetTile(new Vector3Int(1, 0, 0), grass);
                grid = gridObject.AddComponent<HexGrid>();
                grid.waterTilemap = water;
                grid.hillTilemap = hill;
                grid.mountainTilemap = empty;
                grid.impassableMountainTilemap = empty;
                grid.baseTilemap = ground;
                grid.showDebugLabels = false;
                grid.impassableTiles = new List<TileBase> { rocks };
            });

            SceneManager.LoadScene(0);

            Assert.Equal(9, grid.allCells.Count);
            HexCell centre = grid.GetCellByCoordinates(new HexCoordinates(1, 1));
            Assert.Equal(new Vector3Int(1, 1, 0), centre.tilemapPosition);
            Assert.All(centre.neighbors, Assert.NotNull);
            Assert.Equal(new HexCoordinates(2, 1), centre.GetNeighbor(0).coordinates);
            Assert.Equal(new HexCoordinates(1, 2), centre.GetNeighbor(1).coordinates);
            HexCell lake = grid.waterCells[0];
            Assert.False(lake.isWalkable);
            Assert.DoesNotContain(lake, centre.GetWalkableNeighbors());
            Assert.Equal(HexCellType.Hill, grid.hillCells[0].cellType);
            Assert.Equal(1.5f, grid.hillCells[0].movementCost);
            HexCell blocked = grid.GetCellAtWorldPosition(grid.baseTilemap.CellToWorld(new Vector3Int(0, 0, 0)));
            Assert.False(blocked.isWalkable);
            Assert.Equal(HexCellType.Grass, blocked.cellType);
        }
    }
}
