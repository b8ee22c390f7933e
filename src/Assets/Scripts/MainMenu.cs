/*
 * Switches between the main menu and objectives canvases, and starts play by loading the next
 * scene in build order.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class MainMenu : MonoBehaviour
{
    [Header("UI Canvases")]
    public Canvas mainMenuCanvas;
    public Canvas objectivesCanvas;

    private void Start()
    {
        // Show main menu, hide objectives at start
        if (mainMenuCanvas)
            mainMenuCanvas.gameObject.SetActive(true);

        if (objectivesCanvas)
            objectivesCanvas.gameObject.SetActive(false);
    }

    public void Play()
    {
        // Hide main menu, show objectives screen
        if (mainMenuCanvas)
            mainMenuCanvas.gameObject.SetActive(false);

        if (objectivesCanvas)
            objectivesCanvas.gameObject.SetActive(true);
    }

    public void StartGame()
    {
        // Loads the scene one build index after the active one. GameStateManager returns here by
        // loading index 0.
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex + 1);
    }

    public void BackToMainMenu()
    {
        // Return from objectives screen to main menu
        if (mainMenuCanvas)
            mainMenuCanvas.gameObject.SetActive(true);

        if (objectivesCanvas)
            objectivesCanvas.gameObject.SetActive(false);
    }

    public void Quit()
    {
        // Application.Quit has no effect in the editor, so the log line is the only visible result
        // there.
        Application.Quit();
        Debug.Log("Game is quitting");
    }
}
