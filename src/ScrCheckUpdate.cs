using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ScrCheckUpdate : MonoBehaviour
{
    public GameObject panelNotice;
    public GameObject txtStatus;
    public TextMeshProUGUI txtVersion;

    private const string ApiUrl = "https://game-server.example/api";

    private void Start()
    {
        Application.targetFrameRate = 60;
        showVersion();
        StartCoroutine(connect());
    }

    // ========== Version label ==========
    // Shows "Current version: V26.11.04"; if no reference is bound, finds TextVersion
    // anywhere under this object. Disables LocalizedText so it doesn't overwrite at runtime.
    private void showVersion()
    {
        // No reference bound in the inspector, so the label is searched for depth-first by name;
        // the first match at any depth wins.
        if (txtVersion == null)
        {
            Transform found = findIn(transform, "TextVersion");
            if (found != null) txtVersion = found.GetComponent<TextMeshProUGUI>();
        }
        if (txtVersion == null) return;

        // LocalizedText would replace the composed string with its own translation, so it is
        // turned off before the text is set.
        LocalizedText loc = txtVersion.GetComponent<LocalizedText>();
        if (loc != null) loc.enabled = false;
        txtVersion.text = Lang.T("Current version:") + " V26.11.04";
    }

    private static Transform findIn(Transform root, string name)
    {
        // Recurses into each child before moving to the next sibling, so a deeper match under an
        // earlier child beats a shallower later one.
        foreach (Transform child in root)
        {
            if (child.name == name) return child;
            Transform deep = findIn(child, name);
            if (deep != null) return deep;
        }

        return null;
    }

    // Called by the notice's Retry button.
    public void retry()
    {
        StartCoroutine(connect());
    }

    // ========== Connect + version gate ==========

    private IEnumerator connect()
    {
        // Hides the retry notice on every attempt so a second Retry press starts from a clean
        // state.
        panelNotice.SetActive(false);
        if (txtStatus != null) txtStatus.SetActive(true);

        bool ok = false;
        yield return ConnectSv.Connect0.SetSv(ApiUrl, (r) => { ok = r; });

        // Connected: ask the server for its version unless an update is already known to be required.
        if (ok)
        {
            string serverVersion = null;
            // Once an update is known to be required, the version round trip is skipped and the
            // gate blocks straight away.
            if (!ClientVersion.UpdateRequired)
            {
                yield return ConnectSv.Connect0.ServerVersion((v) => { serverVersion = v; });
            }

            // A null serverVersion means the query gave no answer; that lets the client through
            // rather than blocking it.
            if (ClientVersion.UpdateRequired ||
                (serverVersion != null && ClientVersion.IsOlderThan(serverVersion)))
            {
                showUpdateRequired();
                // Leaves the status line visible, since it now carries the update message, and
                // never loads the next scene.
                yield break;
            }
        }

        // hide the status line before leaving
        if (txtStatus != null) txtStatus.SetActive(false);

        if (ok)
        {
            // ImageOverride.Begin runs before the scene switch, only on a successful connection.
            ImageOverride.Begin();
            SceneManager.LoadScene("SceneLogin");
        }
        else
        {
            // A failed connection shows the notice, whose Retry button calls retry to run this
            // coroutine again.
            panelNotice.SetActive(true);
        }
    }

    // Hides the retry notice and shows a "please update" message in the status line.
    private void showUpdateRequired()
    {
        panelNotice.SetActive(false);
        if (txtStatus == null) return;

        txtStatus.SetActive(true);
        LocalizedText loc = txtStatus.GetComponent<LocalizedText>();
        if (loc != null) loc.enabled = false;

        TextMeshProUGUI tmp = txtStatus.GetComponent<TextMeshProUGUI>();
        if (tmp != null) tmp.text = Lang.T("Please update to the latest version!");
    }
}
