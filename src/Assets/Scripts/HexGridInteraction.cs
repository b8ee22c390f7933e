/*
 * Lets the player inspect the map by left-clicking. Each click becomes a world point, is looked up
 * through HexGrid.GetCellAtWorldPosition, and the hit cell is highlighted and described in a text
 * panel. At most one cell is selected at a time, held in selectedCell; clicking it again clears
 * the selection and hides the panel. Clicks are ignored while BattleManager reports that UI may
 * not open.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using TMPro;

public class HexGridInteraction : MonoBehaviour
{
    public HexGrid hexGrid;
    
    private Camera mainCamera;
    private HexCell selectedCell;
    
    // Reference to UI elements for showing cell info
    public GameObject cellInfoPanel;
    public TextMeshProUGUI cellInfoText;
    
    void Start()
    {
        // Camera.main is cached once here, and every click in Update relies on it being set.
        mainCamera = Camera.main;
        
        // Validate UI elements
        ValidateUIComponents();
        
        // Make sure cell info panel is hidden at start
        if (cellInfoPanel)
        {
            cellInfoPanel.SetActive(false);
        }
    }
    
    private void ValidateUIComponents()
    {
        if (hexGrid == null)
        {
            Debug.LogError("HexGrid reference is missing on HexGridInteraction!");
        }
        
        if (cellInfoPanel == null)
        {
            Debug.LogError("Cell Info Panel reference is missing on HexGridInteraction!");
        }
        
        if (cellInfoText == null)
        {
            Debug.LogWarning("Cell Info Text reference is missing on HexGridInteraction!");
        }
    }
    
    void Update()
    {
        // Detect click
        if (Input.GetMouseButtonDown(0))
        {
            HandleCellSelection();
        }
    }
    
    private void HandleCellSelection()
    {
        // Check if battle is ongoing
        if (BattleManager.Instance != null && !BattleManager.Instance.CanOpenUI())
        {
            // A blocked click leaves the current selection and panel untouched.
            Debug.Log("Cannot inspect hex cells during battle!");
            return;
        }

        // Convert mouse position to world position
        Vector3 mousePos = mainCamera.ScreenToWorldPoint(Input.mousePosition);
        // ScreenToWorldPoint keeps the camera's depth. Zeroing z makes the lookup land on cells
        // with z 0, which is where HexGrid stores them.
        mousePos.z = 0;
        
        // Find the cell at this world position
        HexCell cell = hexGrid.GetCellAtWorldPosition(mousePos);
        
        // A click that hits no cell does nothing and keeps the current selection.
        if (cell != null)
        {
            // If clicking the same cell that's already selected, deselect it
            if (selectedCell == cell)
            {
                // A second click on the selected cell toggles it off.
                DeselectCell();
                return;
            }
            
            SelectCell(cell);
        }
    }
    
    private void SelectCell(HexCell cell)
    {
        // Deselect previous cell if any
        if (selectedCell != null)
        {
            // The old cell is unhighlighted before the switch, so only one cell stays tinted.
            selectedCell.HighlightCell(false);
        }
        
        // Select new cell
        selectedCell = cell;
        selectedCell.HighlightCell(true);
        
        // Update UI
        UpdateCellInfoUI();
        
        // Make sure the panel is active
        if (cellInfoPanel)
        {
            cellInfoPanel.SetActive(true);
        }
    }
    
    private void DeselectCell()
    {
        if (selectedCell != null)
        {
            selectedCell.HighlightCell(false);
            selectedCell = null;
        }
        
        // Hide the panel
        if (cellInfoPanel)
        {
            cellInfoPanel.SetActive(false);
        }
        
        Debug.Log("Cell deselected - info panel hidden");
    }
    
    private void UpdateCellInfoUI()
    {
        if (selectedCell == null)
        {
            Debug.LogWarning("Trying to update UI with null selected cell");
            return;
        }
        
        // Update text with cell info
        if (cellInfoText)
        {
            // World Position calls GetTilemap() without a check, so the cell must have had
            // SetTilemap called.
            string cellInfo = 
                $"Hex Coordinates: {selectedCell.coordinates.Q}, {selectedCell.coordinates.R}\n" +
                $"Tilemap Position: ({selectedCell.tilemapPosition.x}, {selectedCell.tilemapPosition.y}, {selectedCell.tilemapPosition.z})\n" +
                $"World Position: {selectedCell.GetTilemap().CellToWorld(selectedCell.tilemapPosition)}\n" +
                $"Type: {selectedCell.tilemapType}\n" +
                $"Cell Type: {selectedCell.cellType}\n" +
                $"Elevation: {selectedCell.elevation}\n" +
                $"Walkable: {selectedCell.isWalkable}\n" +
                $"Movement Cost: {selectedCell.movementCost}\n" +
                $"Defense: {selectedCell.defenseBonus}\n";
                
            // Add neighbor information
            for (int i = 0; i < selectedCell.neighbors.Length; i++)
            {
                // Only filled neighbor slots are listed, each under its direction index 0 to 5, so
                // edge cells show fewer lines.
                if (selectedCell.neighbors[i] != null)
                {
                    cellInfo += $"Neighbor {i}: {selectedCell.neighbors[i].coordinates}\n";
                }
            }
            
            // Update the text
            cellInfoText.text = cellInfo;
            Debug.Log("Updated cell info text to: " + cellInfo);
        }
        else
        {
            Debug.LogWarning("Cannot update cell info text - reference is null");
        }
        
        // Refresh layout if needed
        if (cellInfoPanel)
        {
            // Rebuilds the panel layout in this frame so its size fits the new text. The panel
            // needs a RectTransform.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(
                cellInfoPanel.GetComponent<RectTransform>());
        }
    }
    
    // For testing - change cell types
    public void SetCellTypeGrass()
    {
        if (selectedCell != null)
        {
            // Only cellType changes here; isWalkable, movementCost and the other fields keep their
            // values from terrain setup, and then the text is refreshed.
            selectedCell.cellType = HexCellType.Grass;
            UpdateCellInfoUI();
        }
    }
}
