/*
 * Editor-scene add-on that holds the IVA editor's state and runs its lifecycle: the toolbar button
 * opens it, Begin loads a chosen part's preset into an EditSession, Update advances pointer
 * actions and rebuilds the preview when dirtyPreview is set, and OnGUI draws the window. One
 * instance is kept in a static field so Open can start editing from outside. Close and OnDestroy
 * release the preview, gizmos, thumbnails and the input lock.
 */
using System;
using System.Linq;
using UnityEngine;

namespace UniversalIVAEditor
{
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public sealed partial class EditorWindow : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; Open does nothing while it is null.
        /// </summary>
        static EditorWindow instance;
        PartTarget partTarget;
        Catalog catalog;
        EditSession session;
        Preview preview;
        KSP.UI.Screens.ApplicationLauncherButton launcher;
        Texture2D icon, background;
        GUISkin skin;
        bool open, choosingTarget, propsMode, filesPanel, dirtyPreview;
        bool resizing;
        Rect pointerStartWindow, screenView;
        Vector2 pointerStart;
        float pointerStartPanel;
        int pointerControl, dragMode;
        bool dragChanged;
        ConfigNode[] dragRedoBefore;
        Vector3 dragOrigin, dragNormal, dragPoint, dragAxisWorld;
        Matrix4x4 dragParentInverse;
        Quaternion dragParentRotation;
        Vector3[] dragAxes;
        float dragSize, dragAngle, dragPreviousAngle;
        Vector2 listScroll, detailScroll;
        int page, mode, splitDrag;
        string previewError;
        bool displayDirty;
        float nextDirtyCheck;
        Catalog propListCatalog;
        string propListSearch;
        string[] propListNames;
        ConfigNode selected;
        Preview.Item selectedItem;
        Vector2 dragStart, dragScreenDirection;
        Vector3 dragValue;
        Quaternion dragRotation;
        bool connections, cameraAdvanced;
        string cameraSlotChoice;
        GUIStyle cameraNorthStyle;
        bool evaPanel;
        ConfigNode presetInfoData;
        string metadataEditControl;
        Vector2 fileScroll;
        public void Awake()
        {
            instance=this; LoadUI();
            GameEvents.onGUIApplicationLauncherReady.Add(AddLauncher);
            if(KSP.UI.Screens.ApplicationLauncher.Ready)AddLauncher(); Log.Trace("SPH/VAB editor ready");
        }
        void AddLauncher()
        {
            if(launcher!=null||KSP.UI.Screens.ApplicationLauncher.Instance==null)return;
            icon=GameDatabase.Instance.GetTexture("UniversalIVAEditor/Textures/Icon",false);
            if(icon==null){Log.Error("Editor icon texture is missing: UniversalIVAEditor/Textures/Icon",null);icon=Texture2D.whiteTexture;}
            // Turning the button on opens the part chooser with a freshly read catalog; turning it
            // off closes the window. The button exists in SPH and VAB only.
            launcher=KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(
                ()=>{open=true;choosingTarget=true;catalog=Catalog.Read();},()=>Close(),null,null,null,null,KSP.UI.Screens.ApplicationLauncher.AppScenes.SPH|KSP.UI.Screens.ApplicationLauncher.AppScenes.VAB,icon);
        }
        public static void Open(PartTarget target,bool props)
        { if(instance==null)return;instance.Begin(target,props); }
        void Begin(PartTarget target,bool props)
        {
            // Everything tied to the previous target is torn down first: pointer action, gizmos,
            // highlight, preview and session.
            EndPointer(true);gizmos.Dispose();
            if(partTarget?.part!=null)partTarget.part.SetHighlight(false,false);preview?.Dispose();preview=null;session=null;partTarget=target;propsMode=props;
            open=true;catalog=Catalog.Read();target.part.SetHighlight(true,false);choosingTarget=false;fields.Clear();cameraRenames.Clear();showExterior=true;
            // The part's active preset is tried first; if reading it throws, the error becomes the
            // message and the part's own internal, found by its internalConfig name in the
            // catalog, is used. With neither, session stays null until an internal is chosen.
            ConfigNode snapshot=null;string error=null;try
            { snapshot=target.Snapshot; }catch(Exception e)
            { error="Active preset rejected: "+e.Message;Log.Error(error,e); }
            if(snapshot!=null)session=new EditSession(snapshot);
            else
            {
                string name=target.part.partInfo.internalConfig?.GetValue("name");
                ConfigNode template;
                if(name!=null&&catalog.Internals.TryGetValue(name,out template))
                    session=new EditSession(EditSession.New(target.part.partInfo.name,template));
            }
            presetInfoData=null;presetAuthor="";presetDescription="";metadataEditControl=null;
            SyncPresetInfo();
            // The export filename follows the preset's title, or "my-iva.cfg" when there was no
            // preset.
            filename=snapshot==null ? "my-iva.cfg": Catalog.NormalizeFilename((
                snapshot.GetValue("title")??"my-iva"));page=0;selected=null;selectedKey="";selectedItem=null;cameraSlotChoice=null;previewError=null;dirtyPreview=true;
            message=error??(session==null?"Choose an Internal Space to start.":"Save with Export or Apply for Part.");
            Log.Trace("Opened editor part="+target.part.partInfo.name+" propsMode="+props);
        }
        void Close()
        {
            EndPointer(true);gizmos.Dispose();thumbnails.Dispose();
            if(partTarget?.part!=null)partTarget.part.SetHighlight(false,false);SaveUI();preview?.Dispose();preview=null;session=null;presetInfoData=null;presetAuthor="";presetDescription="";metadataEditControl=null;open=false;selected=null;selectedItem=null;dragAxis=-1;propListNames=null;propListCatalog=null;propListSearch=null;displayDirty=false;fields.Clear();
            // The control lock is removed and the toolbar button set off so the ship editor works
            // normally after closing.
            InputLockManager.RemoveControlLock("UniversalIVAEditor");launcher?.SetFalse(false);
        }
        void OnDestroy()
        {
            Close();GameEvents.onGUIApplicationLauncherReady.Remove(AddLauncher);
            if(launcher!=null&&KSP.UI.Screens.ApplicationLauncher.Instance!=null)KSP.UI.Screens.ApplicationLauncher.Instance.RemoveModApplication(launcher);
            if(background)Destroy(background);if(skin)Destroy(skin);if(instance==this)instance=null;
        }
        /// <summary>
        /// Losing focus cancels any drag so a mouse release outside the game cannot leave it stuck.
        /// </summary>
        void OnApplicationFocus(bool focus)
        { if(!focus){EndPointer(true);InputLockManager.RemoveControlLock("UniversalIVAEditor");} }
        void Update()
        {
            // One thumbnail is rendered per frame, and only when no pointer action runs, so
            // dragging stays responsive.
            if(!open)return;SyncPresetInfo();
            UpdatePointer();
            if(!PointerActive)thumbnails.RenderNext();
            if(global::EditorLogic.fetch?.ship==null){Close();return;}
            // If the target part was deleted or removed from the ship, editing stops and the
            // chooser opens.
            if(partTarget!=null && (partTarget.part==null||!global::EditorLogic.fetch.ship.parts.Contains(partTarget.part)))
            {
                EndPointer(true);gizmos.Dispose();preview?.Dispose();preview=null;session=null;partTarget=null;choosingTarget=true;
            }
            // dirtyPreview is cleared before building, so a failed build is not retried every
            // frame but only through Retry preview or a later edit.
            if(dirtyPreview && session != null)
            {
                dirtyPreview = false;
                previewError=null;
                try
                {
                    Configuration.Versioned(session.Data);
                    if(preview==null)preview=new Preview();preview.Build(session,catalog,partTarget.part);preview.Exterior(showExterior);preview.ExteriorTransparency(exteriorTransparency);
                    // Build produces new items, so the selected item and node are looked up again
                    // by key; an EVA key with no node is dropped, and scale mode falls back to
                    // move for EVA points other than ladders.
                    selectedItem=preview.Items.FirstOrDefault(i=>Key(i.Node)==selectedKey); selected=FindSelected();fields.Clear();
                    RestoreCameraSelection();
                    if(selectedKey.StartsWith("eva:")){if(selected==null){selectedKey="";selectedItem=null;}else if(mode==2&&selected.name!="LADDER")mode=0;}
                }catch(Exception e){previewError="IVA preview failed: "+e.Message;message=previewError;Log.Error(message,e);preview?.Dispose();preview=null;}
            }
        }
        void OnGUI()
        {
            if(!HighLogic.LoadedSceneIsEditor)return;
            if (!open) return;
            // A control ID taken each OnGUI serves as the hot control that pins the mouse during
            // pointer actions.
            pointerControl=GUIUtility.GetControlID(731963,FocusType.Passive);
            // While a pointer action runs, Escape cancels it, left button release keeps its
            // result, and drag events are consumed so other controls do not react.
            if(PointerActive)
            {
                GUIUtility.hotControl=pointerControl;
                if(Event.current.type==EventType.KeyDown && Event.current.keyCode==KeyCode.Escape)
                    {EndPointer(true);Event.current.Use();}
                else if(Event.current.type==EventType.MouseUp && Event.current.button==0)
                    {EndPointer(false);Event.current.Use();}
                else if(Event.current.type==EventType.MouseDrag)
                    Event.current.Use();
            }
            EnsureSkin(); GUISkin old=GUI.skin;GUI.skin=skin;
            // The window is shrunk to the screen less 20 pixels and kept on screen, and panel
            // widths are clamped, before drawing.
            window.width=Mathf.Min(window.width,Screen.width-20);
            window.height=Mathf.Min(window.height,Screen.height-20);window.x=Mathf.Clamp(window.x,0,Screen.width-window.width);window.y=Mathf.Clamp(window.y,0,Screen.height-window.height);
            sidebarWidth=Mathf.Clamp(sidebarWidth,170,window.width*.32f);inspectorWidth=Mathf.Clamp(inspectorWidth,210,window.width*.35f);
            // Editor input is locked while the mouse is over the window or a pointer action runs,
            // so clicks do not also reach the ship editor.
            if(window.Contains(Event.current.mousePosition)||PointerActive)
                InputLockManager.SetControlLock(ControlTypes.EDITOR_LOCK,"UniversalIVAEditor");
            else InputLockManager.RemoveControlLock("UniversalIVAEditor");
            // The title's dirty marker is refreshed on repaint at most every quarter second.
            if(Event.current.type == EventType.Repaint && Time.unscaledTime >= nextDirtyCheck)
            {
                displayDirty=session?.IsDirty ?? false;nextDirtyCheck=Time.unscaledTime+.25f;
            }
            window=GUI.Window(731962,window,DrawWindow,"Universal IVA Editor — "+(
                partTarget?.part?.partInfo.title??"Choose IVA target")+(displayDirty?" *":""));
            // Tooltips are drawn after the window so they appear above it, clamped to stay on
            // screen.
            if(!string.IsNullOrEmpty(GUI.tooltip))
                GUI.Box(new Rect(Mathf.Max(0,Mathf.Min(Screen.width-310,ScreenMouse.x+14)),Mathf.Min(Screen.height-90,ScreenMouse.y+16),300,72),GUI.tooltip);
            GUI.skin=old;
        }
    }
}
