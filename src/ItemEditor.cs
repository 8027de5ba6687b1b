/*
 * Provides a host-only editor for one selected physics object at a time, covering its money value
 * or shop price, battery charge, and temporary physics overrides. Selection builds or reuses a
 * cached EditedItem per Unity instance id, and every edit that can be undone passes through
 * Change, which snapshots state before and after and registers an undo step with EditHistory. Tick
 * must run every frame: it reapplies the active overrides, recharges batteries every half second,
 * prunes dead entries every two seconds and wipes everything when the scene, room, level or host
 * status changes. Initialize must succeed before any other entry point does anything, and Shutdown
 * resets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGeral
{
    internal static class ItemEditor
    {
        /// <summary>
        /// Cached components and per-object edit flags. Mass is the override actually applied,
        /// while MassDraft is the slider value not yet applied. ValueText is the text-field buffer,
        /// and BatteryTarget is the battery slider position, read from the battery on first
        /// selection.
        /// </summary>
        private sealed class EditedItem
        {
            internal PhysGrabObject Object;
            internal ValuableObject Valuable;
            internal ItemAttributes Attributes;
            internal ItemBattery Battery;
            internal PhysGrabObjectImpactDetector Impact;
            internal string Name;
            internal bool Protected,Weightless,Frozen,ChangeMass,KeepCharged;
            internal float Mass,InitialValue;
            internal string ValueText;
            internal float MassDraft;
            internal int BatteryTarget=100;
        }
        /// <summary>
        /// Snapshot taken by Capture for comparison and undo. Value is the current money value and
        /// Full is the original or full value as returned by ReadValue.
        /// </summary>
        private sealed class EditState
        {
            internal bool Protected,Weightless,Frozen,ChangeMass,KeepCharged;
            internal float Mass,Value,Full,Battery;
        }
        /// <summary>
        /// Chooses which part of a snapshot Same compares and RestoreEdit restores. Temporary
        /// covers every toggle plus the mass override together.
        /// </summary>
        private enum EditField{Value,Battery,Charged,Mass,Protection,Gravity,Frozen,Temporary}
        /// <summary>
        /// Keyed by GetInstanceID. A lookup must still check entry.Object, because a cached entry
        /// can point at a different or destroyed object.
        /// </summary>
        private static readonly Dictionary<int,EditedItem> edits=new Dictionary<int,EditedItem>();
        /// <summary>
        /// Holds only the entries with at least one override flag set, kept in sync by
        /// RefreshActive, so Tick skips unedited objects.
        /// </summary>
        private static readonly HashSet<EditedItem> activeEdits=new HashSet<EditedItem>();
        /// <summary>
        /// Reused every tick and prune pass so that no list is allocated per frame.
        /// </summary>
        private static readonly List<EditedItem> activeBuffer=new List<EditedItem>();
        private static readonly List<int> expiredIds=new List<int>();
        private static ManualLogSource log;
        /// <summary>
        /// May point at an object that has since died or been extracted, so HasSelection rechecks
        /// Editable instead of testing for null alone.
        /// </summary>
        private static EditedItem selected;
        /// <summary>
        /// Private game fields read by reflection. Initialize refuses to start if any of them is
        /// not found.
        /// </summary>
        private static readonly FieldInfo Held=AccessTools.Field(typeof(PhysGrabber),"grabbedPhysGrabObject");
        private static readonly FieldInfo Grabber=AccessTools.Field(typeof(PlayerAvatar),"physGrabber");
        private static readonly FieldInfo IsEnemy=AccessTools.Field(typeof(PhysGrabObject),"isEnemy");
        private static readonly FieldInfo IsPlayer=AccessTools.Field(typeof(PhysGrabObject),"isPlayer");
        private static readonly FieldInfo ValueCurrent=AccessTools.Field(typeof(ValuableObject),"dollarValueCurrent");
        private static readonly FieldInfo ValueOriginal=AccessTools.Field(typeof(ValuableObject),"dollarValueOriginal");
        private static readonly FieldInfo ValueReady=AccessTools.Field(typeof(ValuableObject),"dollarValueSet");
        private static readonly FieldInfo Extracted=AccessTools.Field(typeof(ValuableObject),"committedToExtraction");
        private static readonly FieldInfo ItemValue=AccessTools.Field(typeof(ItemAttributes),"value");
        private static readonly FieldInfo ItemShop=AccessTools.Field(typeof(ItemAttributes),"shopItem");
        private static readonly FieldInfo ItemRoomCheck=AccessTools.Field(typeof(ItemAttributes),"roomVolumeCheck");
        /// <summary>
        /// Brazilian format: '.' groups thousands and ',' marks decimals, both for parsing typed
        /// values and for N0 display such as 2.500.
        /// </summary>
        private static readonly System.Globalization.CultureInfo MoneyCulture=System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        private static readonly string[] PanelTabs={"Valor","Bateria","Física"};
        /// <summary>
        /// Index into PanelTabs (0 value, 1 battery, 2 physics), not a position in the filtered tab
        /// array built by DrawPanel.
        /// </summary>
        private static int panelTab;
        private static bool initialized;
        private static string status="Segure um objeto e aperte F para personalizá-lo.";
        /// <summary>
        /// Scene handle, room and level generator captured at start so Tick can detect a change of
        /// context and discard stale edits.
        /// </summary>
        private static int scene;
        private static float nextBattery,nextPrune;
        private static object room;
        private static LevelGenerator level;
        /// <summary>
        /// Read-only summary of the selection for other UI. ReadContext returns null instead of an
        /// instance when nothing is selected.
        /// </summary>
        internal sealed class ContextData
        {
            public string Name;public Vector3 Position;
            public bool HasValue,CanSetValue,CanRepairValue,HasBattery,CanCharge,CanProtect,CanMove,IsHeld,IsItemPrice;
            public string ValueUnavailable;
            public bool Protected,Floating,Frozen,CustomMass,KeepCharged;
            public float Value,FullValue,InitialValue,Battery,Mass;
        }
        public static bool HasSelection{get{return selected!=null&&Editable(selected);}}
        public static PhysGrabObject SelectedObject{get{return HasSelection?selected.Object:null;}}
        public static string Status{get{return status;}}

        /// <summary>
        /// Runs only once. If any reflected field is null it throws before setting initialized, so
        /// every public method stays inert, returning false, null or an unavailable message.
        /// </summary>
        public static void Initialize(ConfigFile config,ManualLogSource logger)
        {
            if(initialized)return;
            log=logger;
            if(Held==null||Grabber==null||IsEnemy==null||IsPlayer==null||ValueCurrent==null||ValueOriginal==null||ValueReady==null||Extracted==null||ItemValue==null||ItemShop==null||ItemRoomCheck==null)
                throw new MissingFieldException("O editor de objetos não reconhece os campos desta versão do jogo.");
            scene=(int)SceneManager.GetActiveScene().handle;room=PhotonNetwork.CurrentRoom;level=LevelGenerator.Instance;nextPrune=nextBattery=0f;initialized=true;
        }
        /// <summary>
        /// Uses Unity's overloaded bool conversion, so destroyed objects and rigidbodies count as
        /// invalid, as do inactive or dead objects.
        /// </summary>
        private static bool Valid(PhysGrabObject obj){return obj&&!obj.dead&&obj.gameObject.activeInHierarchy&&obj.rb;}
        /// <summary>
        /// Rejects enemies, players and valuables already committed to extraction. Objects without
        /// a ValuableObject pass the extraction test.
        /// </summary>
        public static bool CanEditObject(PhysGrabObject obj)
        {
            if(!initialized||!Valid(obj)||(bool)IsEnemy.GetValue(obj)||(bool)IsPlayer.GetValue(obj))return false;
            ValuableObject valuable=obj.GetComponent<ValuableObject>();return !valuable||!(bool)Extracted.GetValue(valuable);
        }
        /// <summary>
        /// Temporarily makes obj the selection so that selection-based actions such as
        /// RestoreTemporary work on it. The finally block then puts the previous selection back if
        /// it is still editable, or clears it. When selection fails, the action is not run and its
        /// reason becomes the status.
        /// </summary>
        public static bool ApplyToTarget(PhysGrabObject obj,Func<bool> action)
        {
            EditedItem previous=selected;
            string reason;if(!TrySelectObject(obj,out reason)){status=reason;return false;}
            try{return action();}
            finally{selected=previous!=null&&Editable(previous)?previous:null;}
        }
        private static bool Editable(EditedItem entry)
        {
            return Valid(entry.Object)&&(entry.Valuable==null||!(bool)Extracted.GetValue(entry.Valuable));
        }
        private static PhysGrabber LocalGrabber()
        {
            return RuntimeSupport.LocalPlayer==null?null:Grabber.GetValue(RuntimeSupport.LocalPlayer) as PhysGrabber;
        }
        /// <summary>
        /// Name lookup order: the item's localized name, then fixed labels for death head, cart,
        /// valuable and finally any physics object.
        /// </summary>
        private static string ItemName(PhysGrabObject obj)
        {
            ItemAttributes attributes=obj.GetComponent<ItemAttributes>();if(attributes==null)attributes=obj.GetComponentInChildren<ItemAttributes>();
            if(attributes!=null&&attributes.item!=null)return VisualTools.Localize(attributes.item.itemNameLocalized,"Item selecionado");
            if(obj.GetComponent<PlayerDeathHead>()!=null)return "Cabeça de jogador";if(obj.GetComponent<PhysGrabCart>()!=null)return "Carrinho";
            if(obj.GetComponent<ValuableObject>()!=null)return "Objeto valioso";return "Objeto físico";
        }
        /// <summary>
        /// When nothing is held but a valid selection already exists, it returns true and reopens
        /// that selection unchanged, so the panel can be opened again after letting go.
        /// </summary>
        public static bool TrySelectHeld(out string reason)
        {
            reason="";
            if(!initialized){reason="O editor de objetos não está disponível.";return false;}
            if(!RuntimeSupport.IsHost){reason="A personalização de objetos funciona apenas na sua própria sala.";return false;}
            PhysGrabObject held=HeldObject();
            if(!Valid(held))
            {
                if(HasSelection){reason="Reabrindo o objeto selecionado: "+selected.Name+".";status=reason;return true;}
                reason="Segure um objeto com o feixe de agarrar e aperte F.";status=reason;return false;
            }
            return TrySelectObject(held,out reason);
        }
        public static PhysGrabObject HeldObject()
        {
            if(!initialized)return null;
            PhysGrabber grabber=LocalGrabber();
            PhysGrabObject result=grabber!=null?Held.GetValue(grabber) as PhysGrabObject:null;
            return Valid(result)?result:null;
        }
        /// <summary>
        /// Reuses the cached entry only when both the id and the object reference match. Otherwise
        /// it discards the stale entry from activeEdits and builds a fresh one, which drops any
        /// flags the stale entry had.
        /// </summary>
        public static bool TrySelectObject(PhysGrabObject obj,out string reason)
        {
            reason="";
            if(!initialized){reason="O editor de objetos não está disponível.";return false;}
            if(!RuntimeSupport.IsHost){reason="Alterar objetos exige ser anfitrião.";return false;}
            if(!Valid(obj)){reason="O objeto não está mais disponível.";return false;}
            if((bool)IsEnemy.GetValue(obj)||(bool)IsPlayer.GetValue(obj))
            {
                selected=null;
                reason="Esta tela personaliza itens e objetos. Use as ferramentas de jogadores ou inimigos para esse alvo.";
                status=reason;return false;
            }
            int id=obj.GetInstanceID();
            EditedItem entry;
            if(!edits.TryGetValue(id,out entry)||entry.Object!=obj)
            {
                if(entry!=null)activeEdits.Remove(entry);
                entry=new EditedItem();entry.Object=obj;entry.Name=ItemName(obj);
                // Prefers the game's original mass over the live rigidbody mass, which may already
                // be overridden, and clamps it to the editor's range. For example, massOriginal 0
                // with rb.mass 800 gives 500.
                entry.Mass=Mathf.Clamp(obj.massOriginal>0f?obj.massOriginal:obj.rb.mass,0.05f,500f);
                entry.Valuable=obj.GetComponent<ValuableObject>();
                entry.Attributes=obj.GetComponent<ItemAttributes>();
                if(entry.Attributes==null)entry.Attributes=obj.GetComponentInChildren<ItemAttributes>();
                entry.Impact=obj.GetComponent<PhysGrabObjectImpactDetector>();
                entry.Battery=obj.GetComponentInChildren<ItemBattery>();
                entry.MassDraft=entry.Mass;
                // InitialValue is the full value, so restoring it later returns the object to its
                // undamaged amount. The text box starts from the current value instead.
                entry.InitialValue=ReadValue(entry,true);
                entry.ValueText=Mathf.RoundToInt(ReadValue(entry,false)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                if(entry.Battery!=null)entry.BatteryTarget=Mathf.RoundToInt(entry.Battery.batteryLife);
                edits[id]=entry;
            }
            // The selection is assigned before the extraction check and cleared again if the check
            // fails, so an extracted object never stays selected.
            selected=entry;
            if(!Editable(entry)){selected=null;reason="O objeto já está comprometido com a extração.";status=reason;return false;}
            status="Objeto selecionado. Você pode soltá-lo e continuar editando.";reason=status;return true;
        }

        /// <summary>
        /// Must be called every frame. All timing uses unscaled time, so it keeps working while the
        /// game is paused or slowed.
        /// </summary>
        public static void Tick()
        {
            if(!initialized)return;
            int activeScene=(int)SceneManager.GetActiveScene().handle;
            // Any change of scene, room or level, or the loss of host status, wipes every cached
            // edit and the selection without restoring anything.
            if(activeScene!=scene||!RuntimeSupport.IsHost||room!=PhotonNetwork.CurrentRoom||level!=LevelGenerator.Instance)
            {
                edits.Clear();activeEdits.Clear();activeBuffer.Clear();expiredIds.Clear();selected=null;scene=activeScene;
                room=PhotonNetwork.CurrentRoom;level=LevelGenerator.Instance;
                nextPrune=nextBattery=0f;
                return;
            }
            // Pruning runs at most every 2 seconds. Expired ids are collected first because a
            // dictionary cannot be modified while it is being enumerated.
            if(Time.unscaledTime>=nextPrune)
            {
                nextPrune=Time.unscaledTime+2f;expiredIds.Clear();
                foreach(KeyValuePair<int,EditedItem> pair in edits)if(!Editable(pair.Value))expiredIds.Add(pair.Key);
                foreach(int id in expiredIds){EditedItem expired=edits[id];activeEdits.Remove(expired);if(selected==expired){selected=null;status="O objeto foi removido ou extraído. Segure outro objeto e aperte F.";}edits.Remove(id);}
                expiredIds.Clear();
            }
            if(activeEdits.Count==0)return;
            // Recharging is limited to once per 0.5 seconds, while the physics overrides below are
            // renewed every tick.
            bool tickBattery=Time.unscaledTime>=nextBattery;if(tickBattery)nextBattery=Time.unscaledTime+0.5f;
            // The loop below may remove entries from activeEdits, so it walks a snapshot, and the
            // first check skips entries already removed in this pass.
            activeBuffer.Clear();activeBuffer.AddRange(activeEdits);
            foreach(EditedItem entry in activeBuffer)
            {
                if(!activeEdits.Contains(entry))continue;
                if(!Editable(entry))
                {
                    if(selected==entry){selected=null;status="O objeto foi removido ou extraído. Segure outro objeto e aperte F.";}
                    activeEdits.Remove(entry);continue;
                }
                // Each override is passed 0.3 and renewed on every tick while its flag is set.
                // Clearing a flag only stops the renewal, which is why ResetTemporary tells the
                // user that normal physics returns within 0.3 seconds.
                if(entry.Protected)entry.Object.OverrideIndestructible(0.3f);
                if(entry.Weightless)entry.Object.OverrideZeroGravity(0.3f);
                if(entry.Frozen)entry.Object.OverrideKinematic(0.3f);
                if(entry.ChangeMass)entry.Object.OverrideMass(entry.Mass,0.3f);
                // Tops the battery up whenever it has dropped below 99.9. Unchargeable batteries
                // are skipped.
                if(tickBattery&&entry.KeepCharged&&entry.Battery!=null&&!entry.Battery.isUnchargable&&entry.Battery.batteryLife<99.9f)entry.Battery.ReceiveCharge(100f);
            }
            activeBuffer.Clear();
        }
        private static void RefreshActive(EditedItem item)
        {
            if(item.Protected||item.Weightless||item.Frozen||item.ChangeMass||item.KeepCharged)activeEdits.Add(item);else activeEdits.Remove(item);
        }
        /// <summary>
        /// Wrapper that discards the result, for button callbacks that expect a plain Action.
        /// </summary>
        private static void Action(Action action)
        {
            TryAction(action);
        }
        /// <summary>
        /// Every mutation requires host status and a live selection. ArgumentException and
        /// InvalidOperationException messages are shown to the user as written, while other
        /// exceptions get a generic status. All failures are logged and reported as false.
        /// </summary>
        private static bool TryAction(Action action)
        {
            try
            {
                RuntimeSupport.RequireHost();
                if(!HasSelection)throw new InvalidOperationException("O objeto selecionado não está mais disponível.");
                action();return true;
            }
            catch(Exception problem)
            {
                status=problem is ArgumentException||problem is InvalidOperationException?problem.Message:"Não foi possível alterar o objeto; consulte o registro.";
                if(log!=null)log.LogWarning("Editor de objetos: "+problem);
                return false;
            }
        }
        public static ContextData ReadContext()
        {
            if(!HasSelection)return null;
            // CanMove is false while any grabber other than the local one is holding the object.
            // Mass reports the override only when it is enabled, and the live rigidbody mass
            // otherwise.
            bool valuable=selected.Valuable!=null,battery=selected.Battery!=null;
            string unavailable=ValueUnavailable(selected);
            bool setValue=string.IsNullOrEmpty(unavailable);
            return new ContextData
            {
                Name=selected.Name,Position=selected.Object.rb.worldCenterOfMass,
                HasValue=valuable||selected.Attributes!=null,CanSetValue=setValue,
                CanRepairValue=setValue&&valuable&&selected.Impact!=null,IsItemPrice=!valuable&&selected.Attributes!=null,ValueUnavailable=unavailable,
                HasBattery=battery,CanCharge=battery&&!selected.Battery.isUnchargable,
                CanProtect=selected.Impact!=null,IsHeld=HeldObject()==selected.Object,CanMove=!selected.Object.playerGrabbing.Any(p=>p&&p!=LocalGrabber()),
                Value=ReadValue(selected),FullValue=ReadValue(selected,true),InitialValue=selected.InitialValue,
                Battery=battery?selected.Battery.batteryLife:0f,Mass=selected.ChangeMass?selected.Mass:selected.Object.rb.mass,
                Protected=selected.Protected,Floating=selected.Weightless,Frozen=selected.Frozen,CustomMass=selected.ChangeMass,KeepCharged=selected.KeepCharged
            };
        }
        /// <summary>
        /// Valuables read the float current or original dollar field. Items read their integer
        /// price in thousands, so a price of 5 gives 5000. Objects with neither return 0.
        /// </summary>
        private static float ReadValue(EditedItem item,bool full=false)
        {
            if(item.Valuable!=null)return (float)(full?ValueOriginal:ValueCurrent).GetValue(item.Valuable);
            if(item.Attributes==null)return 0f;
            return (int)ItemValue.GetValue(item.Attributes)*1000f;
        }
        /// <summary>
        /// Returns an empty string when the value can be set, or else the first blocking reason.
        /// The checks run in order: host, still editable, the game has finished setting the value
        /// or loading the item, and, in multiplayer, the PhotonView is registered under its own
        /// ViewID.
        /// </summary>
        private static string ValueUnavailable(EditedItem item)
        {
            if(!RuntimeSupport.IsHost)return "Só o anfitrião pode alterar o valor.";
            if(!Editable(item))return "O objeto foi removido ou já entrou na extração.";
            Component valueTarget;
            if(item.Valuable!=null)
            {
                if(!(bool)ValueReady.GetValue(item.Valuable))return "Aguarde o jogo terminar de definir o valor deste objeto.";
                valueTarget=item.Valuable;
            }
            else if(item.Attributes!=null&&item.Attributes.item!=null)
            {
                if((ItemRoomCheck.GetValue(item.Attributes) as RoomVolumeCheck)==null)return "Aguarde o item terminar de carregar.";
                valueTarget=item.Attributes;
            }
            else return "Este objeto não possui valor ou preço editável.";
            if(SemiFunc.IsMultiplayer())
            {
                PhotonView photonView=valueTarget.GetComponent<PhotonView>();
                if(photonView==null||photonView.ViewID==0||PhotonNetwork.GetPhotonView(photonView.ViewID)!=photonView)return "Aguarde o objeto ficar pronto na rede.";
            }
            return "";
        }
        private static EditState Capture(EditedItem item)
        {
            return new EditState{Protected=item.Protected,Weightless=item.Weightless,Frozen=item.Frozen,ChangeMass=item.ChangeMass,KeepCharged=item.KeepCharged,Mass=item.Mass,Value=ReadValue(item,false),Full=ReadValue(item,true),Battery=item.Battery!=null?item.Battery.batteryLife:0f};
        }
        /// <summary>
        /// Float fields are compared with small tolerances: 0.01 for money and battery, 0.001 for
        /// mass. Charged compares only the flag, while Battery also compares the flag, so toggling
        /// recharge alters a battery comparison.
        /// </summary>
        private static bool Same(EditState a,EditState b,EditField field)
        {
            switch(field)
            {
                case EditField.Value:return Mathf.Abs(a.Value-b.Value)<0.01f&&Mathf.Abs(a.Full-b.Full)<0.01f;
                case EditField.Battery:return Mathf.Abs(a.Battery-b.Battery)<0.01f&&a.KeepCharged==b.KeepCharged;
                case EditField.Charged:return a.KeepCharged==b.KeepCharged;
                case EditField.Mass:return a.ChangeMass==b.ChangeMass&&Mathf.Abs(a.Mass-b.Mass)<0.001f;
                case EditField.Protection:return a.Protected==b.Protected;
                case EditField.Gravity:return a.Weightless==b.Weightless;
                case EditField.Frozen:return a.Frozen==b.Frozen;
                default:return a.Protected==b.Protected&&a.Weightless==b.Weightless&&a.Frozen==b.Frozen&&a.ChangeMass==b.ChangeMass&&a.KeepCharged==b.KeepCharged&&Mathf.Abs(a.Mass-b.Mass)<0.001f;
            }
        }
        /// <summary>
        /// RefreshActive runs in finally, so activeEdits matches the flags even if the action
        /// throws. No undo step is recorded when the compared field did not change.
        /// </summary>
        private static bool Change(EditField field,string label,Action action)
        {
            return TryAction(delegate
            {
                EditedItem item=selected;
                EditState before=Capture(item);
                try{action();}finally{RefreshActive(item);}
                EditState after=Capture(item);
                if(Same(before,after,field))return;
                // Value undo restores the previous full value through SetValueFor and cannot
                // reproduce a damaged or out-of-range value, so those edits get no history entry.
                if(field==EditField.Value&&(before.Value<1f||before.Value>1000000f||Mathf.Abs(before.Value-before.Full)>0.01f))
                {status+=" O valor anterior tinha danos ou estava fora da faixa; essa alteração não entra no desfazer.";return;}
                // While continuous recharge is on, Tick would immediately undo a restored lower
                // charge, so battery edits touching that flag get no history entry.
                if(field==EditField.Battery&&(before.KeepCharged||after.KeepCharged))
                {status+=" Desfazer carga exige recarga contínua desligada.";return;}
                int originalScene=scene;
                // The undo stays valid only while the editor runs, the same scene is loaded, the
                // object is editable and still in that scene, and the edited field still matches
                // the recorded state, so later edits block an outdated undo.
                EditHistory.Record(item.Object,label,delegate
                {return initialized&&scene==originalScene&&Editable(item)&&item.Object.gameObject.scene.handle==(SceneHandle)originalScene&&Same(after,Capture(item),field);},delegate{RestoreEdit(item,before,field);});
            });
        }
        /// <summary>
        /// Used only by undo. It throws instead of failing silently, so EditHistory can report the
        /// failure.
        /// </summary>
        private static void RestoreEdit(EditedItem item,EditState state,EditField field)
        {
            RuntimeSupport.RequireHost();
            if(!Editable(item))throw new InvalidOperationException("O objeto não está mais editável.");
            if(field==EditField.Value){SetValueFor(item,state.Full,false);return;}
            if(field==EditField.Battery)
            {
                if(item.Battery==null||item.Battery.isUnchargable)throw new InvalidOperationException("A bateria não está mais disponível.");
                // Battery life is restored as whole bars plus a fractional charge. For example,
                // 57.4 sets 57 and then receives 0.4, after which the game's percent-changed
                // method is called with the current bar count.
                int bars=Mathf.FloorToInt(state.Battery);item.Battery.SetBatteryLife(bars);
                float fraction=state.Battery-bars;if(fraction>0.00001f){item.Battery.ReceiveCharge(fraction);RuntimeSupport.Invoke(item.Battery,"BatteryFullPercentChange",(int)RuntimeSupport.Invoke(item.Battery,"BatteryBarsGet"),false,false);}
                return;
            }
            // Temporary restores every flag and the mass, while each single field restores only
            // its own part. Mass undo also resets the slider draft.
            if(field==EditField.Protection||field==EditField.Temporary)item.Protected=state.Protected;
            if(field==EditField.Gravity||field==EditField.Temporary)item.Weightless=state.Weightless;
            if(field==EditField.Frozen||field==EditField.Temporary)item.Frozen=state.Frozen;
            if(field==EditField.Charged||field==EditField.Temporary)item.KeepCharged=state.KeepCharged;
            if(field==EditField.Mass||field==EditField.Temporary){item.ChangeMass=state.ChangeMass;item.Mass=state.Mass;item.MassDraft=state.Mass;}
            RefreshActive(item);
        }
        public static bool ChangeValue(int value){return Change(EditField.Value,"valor",delegate{SetValue(value);});}
        /// <summary>
        /// Copies the resulting status into the shared RuntimeSupport status so that it shows
        /// outside this panel too.
        /// </summary>
        public static bool ChangeValueText(string text)
        {
            int value;string reason;
            if(!TryParseValue(text,out value,out reason)){status=reason;RuntimeSupport.Status=status;return false;}
            bool result=ChangeValue(value);RuntimeSupport.Status=status;return result;
        }
        /// <summary>
        /// Accepts an optional R$ or $ prefix, '.' thousands groups and zero-only cents. For
        /// example, "R$ 2.500,00" gives 2500 and "2500" gives 2500. "25.00" fails because a later
        /// group is not three digits, and "1,5" fails because the cents are not zero.
        /// </summary>
        internal static bool TryParseValue(string text,out int value,out string reason)
        {
            value=0;reason="Digite um valor inteiro de 1 a 1.000.000. Exemplo: 2.500.";
            string normalized=(text??"").Trim();
            if(normalized.StartsWith("R$",StringComparison.OrdinalIgnoreCase))normalized=normalized.Substring(2).Trim();
            else if(normalized.StartsWith("$",StringComparison.Ordinal))normalized=normalized.Substring(1).Trim();
            // At most one comma is allowed, and there must be digits before it.
            string[] cents=normalized.Split(',');if(cents.Length>2||cents[0].Length==0)return false;
            string[] groups=cents[0].Split('.');
            for(int i=0;i<groups.Length;i++)
            {
                // With several groups, the first may hold one to three digits and every later
                // group exactly three. Only ASCII digits are allowed.
                if(groups[i].Length==0||(groups.Length>1&&(i==0?groups[i].Length>3:groups[i].Length!=3))||groups[i].Any(c=>c<'0'||c>'9'))return false;
            }
            if(cents.Length==2&&(cents[1].Length==0||cents[1].Length>2||cents[1].Any(c=>c!='0')))return false;
            decimal number;
            // The decimal parse rechecks the pattern under pt-BR rules and enforces a whole number
            // from 1 to 1,000,000.
            if(!decimal.TryParse(normalized,System.Globalization.NumberStyles.AllowThousands|System.Globalization.NumberStyles.AllowDecimalPoint,MoneyCulture,out number)||number!=decimal.Truncate(number)||number<1m||number>1000000m)return false;
            value=(int)number;reason="";return true;
        }
        /// <summary>
        /// Consumes the Enter key press only when the named text field has focus, so the same press
        /// is not handled again elsewhere.
        /// </summary>
        internal static bool ValueEnterPressed(string controlName)
        {
            Event e=Event.current;
            if(e==null||e.type!=EventType.KeyDown||(e.keyCode!=KeyCode.Return&&e.keyCode!=KeyCode.KeypadEnter)||UnityEngine.GUI.GetNameOfFocusedControl()!=controlName)return false;
            e.Use();return true;
        }
        /// <summary>
        /// Goes through SetValue, which rounds. An InitialValue below 1, such as 0 for an object
        /// without a value, is rejected by the range check.
        /// </summary>
        public static bool RestoreInitialValue(){return Change(EditField.Value,"valor",delegate{SetValue(selected.InitialValue);});}
        /// <summary>
        /// Not routed through Change, so a repair leaves no undo entry. It calls the impact
        /// detector's heal with 1 at the object's position.
        /// </summary>
        public static bool RepairValue()
        {
            return TryAction(delegate
            {
                if(selected.Impact==null||selected.Valuable==null||!(bool)ValueReady.GetValue(selected.Valuable)||(bool)Extracted.GetValue(selected.Valuable))
                    throw new InvalidOperationException("Este objeto não está disponível para reparo de valor.");
                selected.Impact.Heal(1f,selected.Object.transform.position);
                status="Perda de valor reparada; peças destruídas não são recriadas.";
            });
        }
        /// <summary>
        /// The requested charge is clamped to 0–100 before it is applied.
        /// </summary>
        public static bool ChangeBattery(int value)
        {
            return Change(EditField.Battery,"carga da bateria",delegate
            {
                if(selected.Battery==null||selected.Battery.isUnchargable)throw new InvalidOperationException("Este objeto não aceita recarga.");
                selected.Battery.SetBatteryLife(Mathf.Clamp(value,0,100));status="Bateria atualizada.";
            });
        }
        public static bool SetKeepCharged(bool value)
        {
            return Change(EditField.Charged,"recarga contínua",delegate{if(selected.Battery==null||selected.Battery.isUnchargable)throw new InvalidOperationException("Este objeto não aceita recarga.");selected.KeepCharged=value;status=value?"Recarga contínua ligada.":"Recarga contínua desligada.";});
        }
        /// <summary>
        /// Rejects NaN, infinite values and anything outside 0.05–500 kg, the same range used by
        /// the selection clamp and the slider.
        /// </summary>
        public static bool ChangeMass(float value)
        {
            return Change(EditField.Mass,"peso",delegate
            {
                if(float.IsNaN(value)||float.IsInfinity(value)||value<0.05f||value>500f)throw new ArgumentException("Use um peso entre 0,05 e 500 kg.");
                selected.Mass=value;selected.MassDraft=value;selected.ChangeMass=true;status="Peso personalizado aplicado.";
            });
        }
        /// <summary>
        /// Only turns the flag off and leaves Mass holding the last custom value, so re-enabling
        /// the override starts from MassDraft.
        /// </summary>
        public static bool ResetMass(){return Change(EditField.Mass,"peso",delegate{selected.ChangeMass=false;status="Peso normal restaurado.";});}
        public static bool SetProtected(bool value){return Change(EditField.Protection,"proteção",delegate{selected.Protected=value;status=value?"Proteção ligada.":"Proteção desligada.";});}
        public static bool SetFloating(bool value){return Change(EditField.Gravity,"gravidade",delegate{selected.Weightless=value;status=value?"Gravidade desligada.":"Gravidade normal.";});}
        public static bool SetFrozen(bool value){return Change(EditField.Frozen,"congelamento",delegate{selected.Frozen=value;status=value?"Objeto congelado.":"Objeto liberado.";});}
        public static bool BringSelected(){return TryAction(BringHere);}
        public static bool ReleaseSelected(){return TryAction(delegate{ReleaseHeld();status="Objeto solto.";});}
        public static bool RestoreTemporary(){return Change(EditField.Temporary,"ajustes físicos",delegate{ResetTemporary(selected);});}

        /// <summary>
        /// Routes the click through Action, so exceptions become status text instead of escaping
        /// the GUI pass.
        /// </summary>
        private static void Button(string label,Action action,bool enabled=true,bool primary=false)
        {
            HudTheme.Button(label,delegate{Action(action);},enabled,primary);
        }
        private static void SetValue(float value)
        {
            SetValueFor(selected,value);
        }
        /// <summary>
        /// Item prices must be whole thousands and are sent in thousands; for example 5000 is sent
        /// as 5, and 2500 is rejected. Valuables receive the dollar amount itself. Undo passes
        /// round=false so the stored value is restored exactly.
        /// </summary>
        private static void SetValueFor(EditedItem item,float value,bool round=true)
        {
            RuntimeSupport.RequireHost();
            string unavailable=ValueUnavailable(item);
            if(!string.IsNullOrEmpty(unavailable))throw new InvalidOperationException(unavailable);
            if(float.IsNaN(value)||float.IsInfinity(value)||value<1f||value>1000000f)throw new ArgumentException("Informe um valor inteiro entre 1 e 1.000.000.");
            if(round)value=Mathf.Round(value);
            bool itemPrice=item.Valuable==null;
            if(itemPrice&&value%1000f!=0f)throw new ArgumentException("Preços de itens usam milhares: digite 1.000, 2.000, 3.000…");
            float before=ReadValue(item),beforeFull=ReadValue(item,true);
            // A value already equal to both the current and the full amount is a no-op that only
            // sets the status.
            if(Mathf.Abs(before-value)<0.01f&&Mathf.Abs(beforeFull-value)<0.01f){status="Este objeto já está em $ "+value.ToString("N0",MoneyCulture)+".";return;}
            Component target=itemPrice?(Component)item.Attributes:item.Valuable;
            // In multiplayer the RPC goes to RpcTarget.All, which includes this client, and in
            // single player the same method is called directly. Either way the value is read back
            // immediately afterwards.
            if(SemiFunc.IsMultiplayer())
            {
                PhotonView photonView=target.GetComponent<PhotonView>();
                if(photonView==null||photonView.ViewID==0)throw new InvalidOperationException("O objeto ainda não está pronto na rede.");
                if(itemPrice)photonView.RPC("GetValueRPC",RpcTarget.All,Mathf.RoundToInt(value/1000f));
                else photonView.RPC("DollarValueSetRPC",RpcTarget.All,value);
            }
            else if(itemPrice)item.Attributes.GetValueRPC(Mathf.RoundToInt(value/1000f));
            else item.Valuable.DollarValueSetRPC(value);
            float after=ReadValue(item),afterFull=ReadValue(item,true);
            // After a successful call both the current and the full value must equal the request,
            // or the edit is reported as unconfirmed.
            if(Mathf.Abs(after-value)>0.01f||Mathf.Abs(afterFull-value)>0.01f)throw new InvalidOperationException("O jogo não confirmou esse valor. Selecione o objeto novamente e tente aplicar.");
            item.ValueText=Mathf.RoundToInt(value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            status=(itemPrice?"Preço":"Valor")+" aplicado: $ "+after.ToString("N0",MoneyCulture)+".";
            if(log!=null)log.LogInfo("Editor de objetos: "+(itemPrice?"preço":"valor")+" confirmado localmente; antes="+before.ToString(System.Globalization.CultureInfo.InvariantCulture)+"; depois="+after.ToString(System.Globalization.CultureInfo.InvariantCulture)+"; envioNativo="+SemiFunc.IsMultiplayer().ToString()+". Entrega remota não confirmada.");
            // A changed shop item price requires the purchase total to be recalculated. If that
            // recalculation fails, the price change still stands and only a warning is added.
            if(itemPrice&&(bool)ItemShop.GetValue(item.Attributes)&&ShopManager.instance!=null&&PunManager.instance!=null)
            {
                try{SemiFunc.ShopUpdateCost();}
                catch(Exception problem)
                {
                    status+=" O total da compra ainda não foi recalculado; retire e recoloque o item na extração.";
                    if(log!=null)log.LogWarning("Editor de objetos: preço aplicado, recálculo da loja falhou: "+problem);
                }
            }
        }
        /// <summary>
        /// Releases the object only if the local grabber is holding the selected one, passing its
        /// view id or -1 when there is no PhotonView.
        /// </summary>
        private static void ReleaseHeld()
        {
            PhysGrabber grabber=LocalGrabber();
            if(grabber!=null&&Held.GetValue(grabber) as PhysGrabObject==selected.Object)
            {
                PhotonView photon=selected.Object.GetComponent<PhotonView>();
                grabber.ReleaseObject(photon?photon.ViewID:-1,0.1f);
            }
        }
        /// <summary>
        /// Refuses while another player is holding the object, then releases it from the local
        /// grabber and places it 2 m ahead on the horizontal plane and 1 m up. When the camera
        /// looks straight down, the projected forward vector is zero and the object lands 1 m above
        /// the player.
        /// </summary>
        private static void BringHere()
        {
            PlayerAvatar player=RuntimeSupport.LocalPlayer;Camera camera=SemiFunc.MainCamera();
            if(player==null||camera==null)throw new InvalidOperationException("Seu personagem ainda não está pronto.");
            if(selected.Object.playerGrabbing.Any(p=>p&&p!=LocalGrabber()))throw new InvalidOperationException("Peça ao outro jogador para soltar o objeto antes de movê-lo.");
            // A one-unit indestructible override covers the teleport itself.
            ReleaseHeld();selected.Object.OverrideIndestructible(1f);
            selected.Object.Teleport(player.transform.position+Vector3.ProjectOnPlane(camera.transform.forward,Vector3.up).normalized*2f+Vector3.up,selected.Object.transform.rotation);
            // Velocities are cleared only on non-kinematic bodies, so a frozen object is placed
            // without touching its velocity.
            if(selected.Object.rb!=null&&!selected.Object.rb.isKinematic){selected.Object.rb.linearVelocity=Vector3.zero;selected.Object.rb.angularVelocity=Vector3.zero;}
            status="Objeto trazido para a sua frente.";
        }
        /// <summary>
        /// Only clears the flags. The Change wrapper's RefreshActive then drops the entry from
        /// activeEdits.
        /// </summary>
        private static void ResetTemporary(EditedItem entry)
        {
            entry.Protected=entry.Weightless=entry.Frozen=entry.ChangeMass=entry.KeepCharged=false;
            status="Ajustes temporários desligados. A física normal retorna em até 0,3 segundo; opções globais continuam valendo.";
        }
        /// <summary>
        /// IMGUI drawing, called during each GUI pass. Buttons and toggles mutate through the same
        /// guarded paths as the public methods.
        /// </summary>
        public static void DrawPanel()
        {
            if(!initialized||!RuntimeSupport.IsHost){HudTheme.Empty("Só o anfitrião pode editar","Hospede a sala para alterar os objetos.",10);return;}
            if(UnityEngine.GUILayout.Button(L.T("Selecionar objeto da mão"),UnityEngine.GUILayout.MinHeight(36))){string reason;if(!TrySelectHeld(out reason))status=reason;}
            if(!HasSelection)
            {
                HudTheme.Empty("Nenhum objeto selecionado","Segure um objeto ou mire nele e aperte F. Depois de selecionar, você pode soltá-lo.",10);
                SelectionTools.DrawPanel();HudTheme.Notice(status);return;
            }
            HudTheme.Section(selected.Name,selected.Object.rb.mass.ToString("0.##")+" kg · "+(selected.Object.grabbed?"Na mão":"Solto"));
            // The physics tab is always shown, the value tab only with a valuable or item
            // attributes, and the battery tab only with a chargeable battery. For example, a
            // battery-less valuable gets tabs [0, 2].
            int[] tabs=Enumerable.Range(0,3).Where(i=>i==2||(i==0&&(selected.Valuable!=null||selected.Attributes!=null))||(i==1&&selected.Battery!=null&&!selected.Battery.isUnchargable)).ToArray();
            // If the stored tab is not available for this object, IndexOf returns -1 and the first
            // available tab is shown.
            int selectedTab=Mathf.Max(0,Array.IndexOf(tabs,panelTab));
            panelTab=tabs[HudTheme.Tabs(selectedTab,tabs.Select(i=>PanelTabs[i]).ToArray())];
            HudTheme.BeginCard();
            if(panelTab==0&&(selected.Valuable!=null||selected.Attributes!=null))
            {
                bool itemPrice=selected.Valuable==null;
                HudTheme.Section(itemPrice?"Preço do item":"Valor e reparo");
                float currentValue=ReadValue(selected),fullValue=ReadValue(selected,true);
                HudTheme.Hint("Atual: $ "+currentValue.ToString("N0",MoneyCulture)+(itemPrice?"":" · Inteiro: $ "+fullValue.ToString("N0",MoneyCulture)));
                string valueBlock=ValueUnavailable(selected);bool valueEnabled=string.IsNullOrEmpty(valueBlock);
                UnityEngine.GUILayout.BeginHorizontal();
                // Enter is checked before the field is drawn. The apply runs after the row closes.
                bool enter=ValueEnterPressed("RepoGeral_Text_ItemValor");
                selected.ValueText=RuntimeSupport.TextField("ItemValor",selected.ValueText??"",18,UnityEngine.GUILayout.Width(180));
                Button("Aplicar · Enter",delegate{ChangeValueText(selected.ValueText);},valueEnabled,true);
                UnityEngine.GUILayout.EndHorizontal();
                // Applying here, after the row is closed, uses the text typed in this same pass.
                if(enter)ChangeValueText(selected.ValueText);
                UnityEngine.GUILayout.BeginHorizontal();
                if(!itemPrice)Button("Reparar valor",delegate{RepairValue();},valueEnabled&&selected.Impact!=null);
                Button("Valor inicial",delegate{RestoreInitialValue();},valueEnabled&&selected.InitialValue>=1f);
                UnityEngine.GUILayout.EndHorizontal();
                HudTheme.Hint(valueEnabled?(itemPrice?"Valor em dólares, em passos de 1.000. Exemplo: 5.000 = $ 5K no jogo.":"Digite o novo valor e pressione Enter. Exemplo: 2.500. Limite: 1.000.000."):valueBlock);
                HudTheme.Notice(status);
            }
            else if(panelTab==0)HudTheme.Empty("Este objeto não tem valor editável","Use Bateria ou Física para ver outros ajustes.");
            if(panelTab==1&&selected.Battery!=null)
            {
                HudTheme.Section("Bateria","Carga atual · "+selected.Battery.batteryLife.ToString("0")+"%",3);
                if(selected.Battery.isUnchargable)HudTheme.Empty("Bateria sem recarga","Este objeto não aceita recarga pelo sistema do jogo.");
                else
                {
                    // The slider only moves BatteryTarget; the charge changes when Apply is
                    // pressed.
                    selected.BatteryTarget=Mathf.RoundToInt(UnityEngine.GUILayout.HorizontalSlider(selected.BatteryTarget,0,100));
                    Button("Aplicar "+selected.BatteryTarget+"%",delegate{ChangeBattery(selected.BatteryTarget);},true,true);
                    bool keep=HudTheme.Toggle(selected.KeepCharged,"Manter carregada","Válido nesta fase.");
                    if(keep!=selected.KeepCharged)SetKeepCharged(keep);
                }
            }
            else if(panelTab==1)HudTheme.Empty("Este objeto não usa bateria","Os ajustes físicos continuam disponíveis.");
            if(panelTab==2)
            {
                HudTheme.Section("Física e proteção","Ajustes temporários deste objeto.",4);
                if(selected.Impact!=null){bool next=HudTheme.Toggle(selected.Protected,"Proteger contra quebra");if(next!=selected.Protected)SetProtected(next);}
                bool value=HudTheme.Toggle(selected.Weightless,"Flutuar");if(value!=selected.Weightless)SetFloating(value);
                value=HudTheme.Toggle(selected.Frozen,"Congelar na posição");if(value!=selected.Frozen)SetFrozen(value);
                // Turning the custom weight on applies the current draft immediately, and turning
                // it off restores normal mass.
                value=HudTheme.Toggle(selected.ChangeMass,"Peso personalizado");if(value!=selected.ChangeMass){if(value)ChangeMass(selected.MassDraft);else ResetMass();}
                if(selected.ChangeMass)
                {
                    HudTheme.Hint("Peso proposto · "+selected.MassDraft.ToString("0.##")+" kg");
                    // The slider value is rounded to 0.01 kg, so the draft shown matches what
                    // Apply will send.
                    selected.MassDraft=Mathf.Round(UnityEngine.GUILayout.HorizontalSlider(selected.MassDraft,0.05f,500f)*100f)/100f;
                    Button("Aplicar peso",delegate{ChangeMass(selected.MassDraft);},true,true);
                    UnityEngine.GUILayout.BeginHorizontal();
                    Button("Leve: 0,1 kg",delegate{ChangeMass(0.1f);},true,false);
                    Button("Peso original",delegate{ResetMass();},true,false);
                    UnityEngine.GUILayout.EndHorizontal();
                }
                HudTheme.Hint("O anfitrião calcula a física; os outros veem o movimento, sem receber o número do peso. Ajustes terminam ao desligar ou mudar de fase.");
            }
            HudTheme.EndCard();
            UnityEngine.GUILayout.BeginHorizontal();
            // Both buttons go through Button, so they are disabled in effect when not hosting or
            // when the selection is lost.
            Button("Soltar da mão",delegate{ReleaseHeld();status="Objeto solto; seleção mantida.";},true,false);
            Button("Trazer até mim",BringHere,RuntimeSupport.LocalPlayer!=null,false);
            UnityEngine.GUILayout.EndHorizontal();
            if(HudTheme.Foldout("item_restaurar","Restaurar ajustes e limpar seleção",false))
            {
                Button("Restaurar este objeto",delegate{RestoreTemporary();},true,false);
                // Clears only the selection. Overrides on every cached object keep running through
                // Tick.
                if(UnityEngine.GUILayout.Button(L.T("Limpar seleção"),UnityEngine.GUILayout.MinHeight(36))){selected=null;status="Seleção limpa. Os ajustes de outros objetos continuam ativos nesta fase.";}
                // Iterates over a copy because ApplyToTarget can replace entries in edits. The
                // entries are restored one by one, each as its own undo step.
                if(edits.Count>1&&UnityEngine.GUILayout.Button(L.T("Restaurar todos os objetos editados"),UnityEngine.GUILayout.MinHeight(36)))foreach(EditedItem item in edits.Values.ToArray())ApplyToTarget(item.Object,RestoreTemporary);
            }
            EditHistory.DrawPanel();
            SelectionTools.DrawPanel();
            HudTheme.Notice(status);
        }
        /// <summary>
        /// Stops every entry point and drops all cached edits without restoring them, so overrides
        /// simply stop being renewed.
        /// </summary>
        public static void Shutdown(){initialized=false;edits.Clear();activeEdits.Clear();activeBuffer.Clear();expiredIds.Clear();selected=null;room=null;level=null;}
    }
}
