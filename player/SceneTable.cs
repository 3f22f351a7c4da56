using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>What the Unity project's scenes would hold: the scripts on each scene's roots, the length
    /// of each array field and the data files handed to fields. A screen reached only through a ToScene
    /// button is named "Scene" + its script name without "Scr".</summary>
    public static class SceneTable
    {
        public const string FirstScene = "SceneCheckUpdate";

        public static Dictionary<string, SceneSpec> All()
        {
            return new Dictionary<string, SceneSpec>
            {
                { "SceneCheckUpdate", new SceneSpec(typeof(ScrCheckUpdate)).Inactive("panelNotice") },
                { "SceneLogin", new SceneSpec(typeof(ScrLogin)).Inactive("panelFogot", "panelRegister", "panelNotice") },
                { "SceneSelectSv", new SceneSpec(typeof(ScrSelectSv)).Inactive("panelChangePass", "panelNotice") },
                { "SceneNewUser", new SceneSpec(typeof(ScrNewUser)).Inactive("panelNotice") },
                { "SceneNewbie", new SceneSpec(typeof(ScrNewbie)) },
                { "SceneMain", new SceneSpec(typeof(ScrMain), typeof(UiChatTicker))
                    .Array("imgNinjaBar", 10).Array("imgNinjaBarBorder", 10).Array("btnNinjaBar", 10).Array("imgNinjaBarLock", 10)
                    .Inactive("panelHouse2", "panelHouse3", "panelHouse4", "panelHouse5", "panelNotice", "panelTool",
                        "panelActivity", "panelEvent", "panelEventCatcher") },
            };
        }
    }
}
