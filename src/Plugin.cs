/*
 * Starts a fixed series of feature modules, then each frame routes keyboard shortcuts, runs the
 * module ticks, and decides which overlay panel owns the cursor and the game's input. StartModule
 * runs each module's initializer and queues its shutdown. It wraps each tick with error capture
 * and timing, and records a module whose initializer throws in moduleErrors so its panel is shown
 * as unavailable. Update handles keys, ticks, the toast and input suppression, LateUpdate forces a
 * free cursor while a panel needs it, and OnGUI draws either the control panel or the HUD pieces.
 * OnDestroy runs the queued shutdowns in reverse order.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RepoGeral;

/// <summary>
/// The high execution order makes this component's Update and LateUpdate run after scripts with a
/// lower order, so the cursor changes made here come later in the frame.
/// </summary>
[BepInPlugin(Guid, Name, Version)][BepInProcess("REPO.exe")][DefaultExecutionOrder(9000)]
public sealed class Plugin:BaseUnityPlugin{
 public const string Guid="br.fensavel.repogeral",Name="R.O.P.E",Version="0.7.1",Objective="Controlar e personalizar sua experiência no R.E.P.O. em um único mod, com as ações principais acessíveis em até três cliques.";
 /// <summary>
 /// lastError is one shared five-second log throttle for Update, SafeDraw and every module tick.
 /// editingText is recomputed at the end of each GUI pass and read by the next Update. oldCursor*
 /// hold the cursor state saved by SyncCursor.
 /// </summary>
 ConfigEntry<Key> menuKey;bool menuOpen,editingText,cursorOwned;bool oldCursorVisible;CursorLockMode oldCursorLock;float lastError,toastUntil;int skinStatusRevision,statusRevision;string toastText="Pronto.";int page;
 /// <summary>
 /// moduleErrors is keyed by the module's display name; ticks and shutdowns keep registration
 /// order.
 /// </summary>
 readonly Dictionary<string,string> moduleErrors=new();readonly List<Action> ticks=new();readonly List<Action> shutdowns=new();
 void Awake(){menuKey=Config.Bind("Interface","MenuKey",Key.R,"Atalho adicional do painel. R e F8 sempre abrem as configurações; F edita o objeto segurado.");
 // After this line the extra key is never F8 or None; F8 has its own branch in Update, and a value
 // of R just repeats the built-in R check.
 if(menuKey.Value==Key.F8||menuKey.Value==Key.None)menuKey.Value=Key.R;
 // Logging, localization and theme are set up before any module starts so that module initializers
 // can use them.
 RuntimeSupport.Log=Logger;Localization.Configure(Config);HudTheme.Configure(Config);HudTheme.PreloadAssets();
 // A null tick means the module only gets a shutdown entry and does no per-frame work.
 StartModule("Índice da cena",()=>SceneObjectIndex.Initialize(Logger),null,SceneObjectIndex.Shutdown);
 StartModule("Diagnóstico",()=>DiagnosticsTools.Initialize(Config,Logger),DiagnosticsTools.Tick,DiagnosticsTools.Shutdown);
 StartModule("Carregamento",()=>GenerationDiagnostics.Initialize(Logger),GenerationDiagnostics.Tick,GenerationDiagnostics.Shutdown);
 StartModule("Retorno visual",()=>UiFeedback.Initialize(Config),null,UiFeedback.Shutdown);
 StartModule("Histórico de edições",()=>EditHistory.Initialize(Config,Logger),EditHistory.Tick,EditHistory.Shutdown);
 StartModule("Seleção",()=>SelectionTools.Initialize(Config,Logger),SelectionTools.Tick,SelectionTools.Shutdown);
 StartModule("Posicionamento",()=>PlacementTools.Initialize(Config,Logger),PlacementTools.Tick,PlacementTools.Shutdown);
 StartModule("Movimento",()=>Movement.Initialize(Config,Logger),null,Movement.Shutdown);
 StartModule("Voo",()=>FlightTools.Initialize(Config,Logger),FlightTools.Tick,FlightTools.Shutdown);
 StartModule("Objeto",()=>ItemEditor.Initialize(Config,Logger),ItemEditor.Tick,ItemEditor.Shutdown);
 StartModule("Menu do alvo",()=>ObjectContextMenu.Initialize(Config,Logger),ObjectContextMenu.Tick,ObjectContextMenu.Shutdown);
 StartModule("Aparência",()=>SkinCopy.Initialize(Config,Logger),SkinCopy.Tick,SkinCopy.Shutdown);
 StartModule("Melhorias",()=>NativeUpgradeReadiness.Initialize(Logger),NativeUpgradeReadiness.Tick,NativeUpgradeReadiness.Shutdown);
 StartModule("Jogadores",()=>HostTools.Initialize(Config,Logger),HostTools.Tick,HostTools.Shutdown);
 StartModule("Pessoal",()=>PersonalTools.Initialize(Config,Logger),PersonalTools.Tick,PersonalTools.Shutdown);
 StartModule("Inventário",()=>InventoryTools.Initialize(Config,Logger),InventoryTools.Tick,InventoryTools.Shutdown);
 StartModule("Carrinhos",()=>CartTools.Initialize(Config,Logger),CartTools.Tick,CartTools.Shutdown);
 StartModule("Alvos",()=>TargetTools.Initialize(Config,Logger),TargetTools.Tick,TargetTools.Shutdown);
 StartModule("Mundo",()=>WorldTools.Initialize(Config,Logger),WorldTools.Tick,WorldTools.Shutdown);
 StartModule("Visual",()=>VisualTools.Initialize(Config,Logger),VisualTools.Tick,VisualTools.Shutdown);
 StartModule("Salvamentos",()=>SaveTools.Initialize(Config,Logger),SaveTools.Tick,SaveTools.Shutdown);
 StartModule("Câmera",()=>CameraMode.Initialize(Config,Logger),CameraMode.Tick,CameraMode.Shutdown);
 StartModule("Sala",()=>LateJoin.Initialize(Config,Logger),LateJoin.Tick,LateJoin.Shutdown);
 StartModule("Movimento dos convidados",()=>IncomingMovementEvidence.Initialize(Logger),IncomingMovementEvidence.Tick,IncomingMovementEvidence.Shutdown);
 StartModule("Sessão",()=>SessionTools.Initialize(Config,Logger),SessionTools.Tick,SessionTools.Shutdown);
 StartModule("Lista do lobby",()=>LobbyRoster.Initialize(Config,Logger),LobbyRoster.Tick,LobbyRoster.Shutdown);
 StartModule("Lista de servidores",()=>ServerBrowserRefresh.Initialize(Config,Logger),ServerBrowserRefresh.Tick,ServerBrowserRefresh.Shutdown);
 // The tick is wrapped so the trail module receives a fresh TrailReady result every frame.
 StartModule("Trilha",()=>TrailTools.Initialize(Config),()=>TrailTools.Tick(TrailReady()),TrailTools.Shutdown);
 StartModule("Continuidade",()=>CampaignContinuity.Initialize(Config,Logger),CampaignContinuity.Tick,CampaignContinuity.Shutdown);
 // These delegate wirings run even if the module before them failed to initialize.
 CampaignContinuity.Imported=SessionTools.SelectImportedSave;
 StartModule("Distribuição",()=>UpgradeDistribution.Initialize(Config,Logger),UpgradeDistribution.Tick,UpgradeDistribution.Shutdown);
 StartModule("Compras",()=>ShoppingPlanner.Initialize(Config,Logger),ShoppingPlanner.Tick,ShoppingPlanner.Shutdown);
 ShoppingPlanner.Visible=()=>menuOpen&&ControlPanel.ShoppingVisible(page);
 StartModule("Equipe",()=>TeamHUD.Initialize(Config,Logger),TeamHUD.Tick,TeamHUD.Shutdown);
 // The delegates assigned here capture this plugin and are evaluated later, each time the module
 // asks.
 TeamHUD.InputBlocked=()=>menuOpen||ObjectContextMenu.IsOpen||editingText||PlacementTools.IsOpen||ShortcutSettings.InputConsumed;
 DiagnosticsTools.InteractionOpen=()=>menuOpen||ObjectContextMenu.IsOpen||TeamHUD.WantsCursor||PlacementTools.IsOpen;
 StartModule("Geração",()=>Spawner.Initialize(Config,Logger),Spawner.Tick,Spawner.Shutdown);
 StartModule("Acesso rápido",()=>QuickActions.Initialize(Config),null,QuickActions.Shutdown);
 StartModule("Perfis",()=>ConfigurationProfiles.Initialize(Config),null,ConfigurationProfiles.Shutdown);
 StartModule("Atalhos",()=>ShortcutSettings.Initialize(Config),null,ShortcutSettings.Shutdown);
 // Five modules share one predicate, BlockingShortcut.
 FlightTools.InputBlocked=BlockingShortcut;InventoryTools.InputBlocked=BlockingShortcut;CartTools.InputBlocked=BlockingShortcut;TargetTools.InputBlocked=BlockingShortcut;CameraMode.InputBlocked=BlockingShortcut;
 // Unlike BlockingShortcut, this check ignores the open control panel, window focus and an open
 // context menu, and blocks only while that menu is editing text.
 SkinCopy.InputBlocked=()=>editingText||TeamHUD.WantsCursor||ObjectContextMenu.IsEditingText||PlacementTools.IsOpen||ShortcutSettings.InputConsumed||NativeMenuOpen;
 PlacementTools.InputBlocked=()=>menuOpen||TeamHUD.WantsCursor||ObjectContextMenu.IsOpen||editingText||ShortcutSettings.InputConsumed||NativeMenuOpen;
 PlacementTools.ClosePanels=()=>{SetMenu(false);ObjectContextMenu.Close();TeamHUD.CloseInteraction();};
 // Page index 4 of the control panel is the one that shows the target preview.
 SkinCopy.TargetPreviewVisible=()=>menuOpen&&page==4;
 SessionTools.ClosePanel=()=>SetMenu(false);
 ObjectContextMenu.IconRenderer=HudTheme.Icon;
 Logger.LogInfo("R.O.P.E 0.7.1 iniciado. R/F8: configurações; F: objeto segurado.");
}
/// <summary>
/// Passed as the exception list while a cursor panel is open, so no control is exempted.
/// </summary>
static readonly System.Collections.Generic.List<InputKey> NoAllowedControls=new();
/// <summary>
/// While placement is open, only these controls stay usable.
/// </summary>
static readonly System.Collections.Generic.List<InputKey> PlacementControls=new()
{InputKey.Move,InputKey.Aim,InputKey.Jump,InputKey.Slide,InputKey.Use};
/// <summary>
/// ShortcutSettings.Tick runs first so that InputConsumed reflects this frame before any key is
/// routed.
/// </summary>
void Update(){try{var kb=Keyboard.current;ShortcutSettings.Tick();if(kb!=null&&Application.isFocused&&!ShortcutSettings.InputConsumed){
 // Game text inputs from the previous frame count only while the control panel is closed; the
 // game's chat counts always.
 var nativeChat=PlayerState.ChatOpen()||(!menuOpen&&InputManager.instance&&(InputManager.instance.textInputsActivePrevFrame||InputManager.instance.externalTextInputActivePrevFrame));
 // The else-if chain allows one action per frame, by priority: Escape cancels placement, then
 // Escape closes panels, then F closes the context menu unless text is being typed, then F8, then
 // R or the custom key, then F.
 if(PlacementTools.IsOpen&&kb.escapeKey.wasPressedThisFrame){PlacementTools.Cancel();}
 else if((menuOpen||ObjectContextMenu.IsOpen||TeamHUD.WantsCursor)&&kb.escapeKey.wasPressedThisFrame){SetMenu(false);ObjectContextMenu.Close();TeamHUD.CloseInteraction();}
 else if(ObjectContextMenu.IsOpen&&!ObjectContextMenu.IsEditingText&&!editingText&&kb.fKey.wasPressedThisFrame){ObjectContextMenu.Close();}
 else if(!nativeChat&&kb.f8Key.wasPressedThisFrame){ToggleMainMenu();}
 else if(!nativeChat&&!editingText){
  if(kb.rKey.wasPressedThisFrame||(menuKey.Value!=Key.None&&kb[menuKey.Value].wasPressedThisFrame))ToggleMainMenu();
  else if(kb.fKey.wasPressedThisFrame){if(ObjectContextMenu.IsOpen)ObjectContextMenu.Close();else OpenObjectEditor();}
 }
}
 // Ticks run even when there is no keyboard or the window is unfocused; each is wrapped, so one
 // throwing tick doesn't stop the rest.
 foreach(var tick in ticks)tick();
 // A change in either revision counter shows RuntimeSupport.Status for 5 unscaled seconds. For
 // example, a skin status bump at time 100 keeps the toast up until 105.
 if(statusRevision!=RuntimeSupport.StatusRevision||skinStatusRevision!=SkinCopy.StatusRevision){statusRevision=RuntimeSupport.StatusRevision;skinStatusRevision=SkinCopy.StatusRevision;toastText=RuntimeSupport.Status;toastUntil=Time.unscaledTime+5;}
 SyncCursor();
 // These calls are repeated every frame with .15, so the suppression lasts only while a panel
 // keeps asking for it.
 if((menuOpen||TeamHUD.WantsCursor||ObjectContextMenu.IsOpen)&&InputManager.instance){InputManager.instance.DisableMovement(.15f);InputManager.instance.DisableAiming(.15f);InputManager.instance.DisableControlsExcept(.15f,NoAllowedControls);}
 else if(PlacementTools.IsOpen&&InputManager.instance)InputManager.instance.DisableControlsExcept(.15f,PlacementControls);
 }catch(Exception ex){DiagnosticsTools.RecordError("Atualização",ex);if(Time.unscaledTime-lastError>5){lastError=Time.unscaledTime;Logger.LogError("Falha de atualização do mod: "+ex);}}}
/// <summary>
/// Visual effects tick every late frame. The cursor unlock below is reapplied every frame while a
/// cursor-using panel is open, because other scripts may lock the cursor again.
/// </summary>
void LateUpdate(){SafeDraw("Efeitos visuais",VisualTools.LateTick);
 if(!menuOpen&&!TeamHUD.WantsCursor&&!ObjectContextMenu.IsOpen)return;
 if(CursorManager.instance!=null)CursorManager.instance.Unlock(.15f);Cursor.lockState=CursorLockMode.None;Cursor.visible=true;}
/// <summary>
/// Repeated calls with the same value do nothing. Opening closes placement, the context menu and
/// the team interaction; closing cancels any shortcut capture.
/// </summary>
void SetMenu(bool value){if(menuOpen==value)return;menuOpen=value;editingText=false;
 if(value){ControlPanel.OnOpen();PlacementTools.Cancel();ObjectContextMenu.Close();TeamHUD.CloseInteraction();UiFeedback.Click();Logger.LogInfo("Painel aberto: "+ControlPanel.PageTitle(page));}
 else ShortcutSettings.Cancel();SyncCursor();}
/// <summary>
/// Works on edges only: when panels first need the cursor it saves the game's cursor state, and
/// when none need it any more it restores that state. Frames in between leave it alone.
/// </summary>
void SyncCursor(){bool value=menuOpen||TeamHUD.WantsCursor||ObjectContextMenu.IsOpen;
 if(value==cursorOwned)return;
 if(value){oldCursorVisible=Cursor.visible;oldCursorLock=Cursor.lockState;}else{Cursor.visible=oldCursorVisible;Cursor.lockState=oldCursorLock;}
 cursorOwned=value;}
/// <summary>
/// Opening always starts at page 0; closing keeps the current page.
/// </summary>
void ToggleMainMenu(){if(!menuOpen)page=0;SetMenu(!menuOpen);}
void OnGUI(){
 if(!DiagnosticsTools.Enabled){DrawInterface();return;}
 // The finally block records the time even when an ExitGUIException leaves the drawing early.
 long start=System.Diagnostics.Stopwatch.GetTimestamp();try{DrawInterface();}finally{double ms=(System.Diagnostics.Stopwatch.GetTimestamp()-start)*1000.0/System.Diagnostics.Stopwatch.Frequency;DiagnosticsTools.RecordModule("Interface",ms);}}

void DrawInterface(){
 // ControlPanel.Draw returns the page to keep, which is how navigation persists between frames.
 if(menuOpen){page=ControlPanel.Draw(page,()=>SetMenu(false),OpenObjectEditor,DrawModule);}
 else{if(!RuntimeSupport.AppearanceMenuOpen){SafeDraw("Marcadores",VisualTools.DrawHUD);SafeDraw("Trilha",TrailTools.DrawHUD);SafeDraw("Painel da equipe",TeamHUD.DrawHUD);}
  if(RuntimeSupport.LocalPlayer&&!SemiFunc.MenuLevel()&&!PlayerState.ChatOpen()&&!RuntimeSupport.AppearanceMenuOpen){
   // The dock appears only in a generated level in the Main state with no loading screen visible;
   // outside a room the player count shown is 1.
   if(LevelGenerator.Instance&&LevelGenerator.Instance.Generated&&GameDirector.instance&&GameDirector.instance.currentState==GameDirector.gameState.Main&&!(LoadingUI.instance&&LoadingUI.instance.gameObject.activeInHierarchy))HudTheme.Dock(ToggleMainMenu,VisualTools.ShowRoomInfo,Photon.Pun.PhotonNetwork.InRoom?Photon.Pun.PhotonNetwork.CurrentRoom.PlayerCount:1,Photon.Pun.PhotonNetwork.GetPing());
   // The toast sits 135 px above the bottom edge. Its width is min(430, screen width − 36), so a
   // 400 px wide screen gives 364.
   if(!ObjectContextMenu.IsOpen&&Time.unscaledTime<toastUntil&&!string.IsNullOrWhiteSpace(toastText)){Rect r=new Rect(18,Screen.height-135,Mathf.Min(430,Screen.width-36),56);HudTheme.Box(r,HudTheme.Panel);HudTheme.Mascot(new Rect(r.x+8,r.y+8,40,40),10);HudTheme.Text(new Rect(r.x+58,r.y+9,r.width-70,42),toastText,14,HudTheme.White,false,TextAnchor.UpperLeft);}
  }SafeDraw("Menu do alvo",ObjectContextMenu.Draw);SafeDraw("Posicionamento",PlacementTools.DrawHUD);
 }
 // Only controls whose name starts with RepoGeral_Text_ count as text editing, and only while the
 // control panel or context menu is open.
 editingText=(menuOpen||ObjectContextMenu.IsOpen)&&(GUI.GetNameOfFocusedControl()??"").StartsWith("RepoGeral_Text_",StringComparison.Ordinal);
}
/// <summary>
/// Placement and the other panels close before the context menu opens, so only one cursor owner
/// remains.
/// </summary>
void OpenObjectEditor(){PlacementTools.Cancel();SetMenu(false);TeamHUD.CloseInteraction();if(!moduleErrors.ContainsKey("Menu do alvo"))ObjectContextMenu.OpenAtTarget();else RuntimeSupport.Status="Menu do alvo indisponível; consulte o registro.";SyncCursor();}
/// <summary>
/// After one failure a module's panel shows as unavailable for the rest of the session.
/// ExitGUIException is rethrown because Unity uses it to end a GUI pass, and ExitGUI stops the pass
/// that was already broken.
/// </summary>
void DrawModule(string name,Action draw){if(moduleErrors.ContainsKey(name)){GUILayout.Label(L.T(name)+L.T(": indisponível nesta versão. Consulte o registro de diagnóstico."));return;}try{draw();}
catch(ExitGUIException){throw;}catch(Exception ex){DiagnosticsTools.RecordError(name,ex);moduleErrors[name]=ex.Message;Logger.LogError("Painel "+name+": "+ex);GUIUtility.ExitGUI();}}
void SafeDraw(string name,Action draw){try{draw();}catch(ExitGUIException){throw;}catch(Exception ex){DiagnosticsTools.RecordError(name,ex);if(Time.unscaledTime-lastError>5){lastError=Time.unscaledTime;Logger.LogError(name+": "+ex);}}}
/// <summary>
/// Shutdowns run newest first, the reverse of start order, each through RuntimeSupport.Safe; the
/// menu closes first so the cursor state is restored.
/// </summary>
void OnDestroy(){SetMenu(false);for(int i=shutdowns.Count-1;i>=0;i--)RuntimeSupport.Safe(shutdowns[i]);SyncCursor();HudTheme.Shutdown();Localization.Shutdown();RuntimeSupport.ClearMemberCaches();}
/// <summary>
/// Tick and shutdown are registered only after the initializer succeeds; on failure the module gets
/// nothing but a moduleErrors entry.
/// </summary>
void StartModule(string name,Action initialize,Action tick,Action shutdown){try{initialize();shutdowns.Add(shutdown);
 // When diagnostics are off, a tick is timed at most once per unscaled second. Each closure keeps
 // its own schedule; a run of 16 ms or more logs a warning, at most once every 15 s per module.
 // The diagnostics module's own timing is not recorded.
 if(tick!=null){float nextSlowReport=0,nextTimingSample=0;ticks.Add(()=>{bool sample=DiagnosticsTools.Enabled||Time.unscaledTime>=nextTimingSample;if(sample)nextTimingSample=Time.unscaledTime+1;long start=sample?System.Diagnostics.Stopwatch.GetTimestamp():0;try{tick();}catch(Exception ex){DiagnosticsTools.RecordError(name,ex);if(Time.unscaledTime-lastError>5){lastError=Time.unscaledTime;Logger.LogError("Módulo "+name+": "+ex);}}finally{if(sample){double ms=(System.Diagnostics.Stopwatch.GetTimestamp()-start)*1000.0/System.Diagnostics.Stopwatch.Frequency;if(name!="Diagnóstico")DiagnosticsTools.RecordModule(name,ms);if(ms>=16&&Time.unscaledTime>=nextSlowReport){nextSlowReport=Time.unscaledTime+15;Logger.LogWarning("Rotina lenta: "+name+" · "+ms.ToString("0.0")+" ms. Registro de desempenho; não comprova a causa de uma desconexão.");}}}});}
 Logger.LogInfo("Módulo iniciado: "+name);
}catch(Exception ex){DiagnosticsTools.RecordError(name,ex);moduleErrors[name]=ex.Message;Logger.LogError("Módulo "+name+": "+ex);}}
/// <summary>
/// Returns true, meaning the shortcut is blocked, when any panel, text edit, placement, shortcut
/// capture or native menu is active, or the window lacks focus.
/// </summary>
bool BlockingShortcut()=>!Application.isFocused||NativeMenuOpen||menuOpen||TeamHUD.WantsCursor||ObjectContextMenu.IsOpen||editingText||PlacementTools.IsOpen||ShortcutSettings.InputConsumed;
/// <summary>
/// True only during a run level that is generated and in the Main state, with a local player
/// present.
/// </summary>
static bool TrailReady()=>RunManager.instance&&SemiFunc.RunIsLevel()&&LevelGenerator.Instance&&LevelGenerator.Instance.Generated&&GameDirector.instance&&GameDirector.instance.currentState==GameDirector.gameState.Main&&RuntimeSupport.LocalPlayer;
/// <summary>
/// Reads currentMenuPage from MenuManager through RuntimeSupport.Get; a present page counts as a
/// native menu being open.
/// </summary>
static bool NativeMenuOpen=>MenuManager.instance&&RuntimeSupport.Get<MenuPage>(MenuManager.instance,"currentMenuPage");}
