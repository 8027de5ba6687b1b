/*
 * Lets the player review and apply value bundles for a fixed set of existing BepInEx config
 * entries, taken from three built-in presets or from JSON snapshots kept in five config-backed
 * slots. Initialize resolves the known keys to live entries and binds the slots, and it must run
 * before DrawPanel, which indexes the slot array. Choosing a preset or loading a slot fills the
 * shared preview; Changes compares it with current values, and Apply writes them and clears it.
 * Settings flagged Host are shown and written only while RuntimeSupport.IsHost is true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
namespace RepoGeral;
internal static class ConfigurationProfiles
{
    /// <summary>
    /// Resolved settings, kept in Keys order; a key missing from the config file gets no Setting,
    /// so later lookups treat it as unknown.
    /// </summary>
    private static readonly List<Setting> settings=new List<Setting>();
    /// <summary>
    /// slot is the selected tab index (0 to 4) into slots; preview holds the profile awaiting
    /// confirmation, or null when no review card is shown.
    /// </summary>
    private static ConfigEntry<string>[] slots;private static Saved preview;private static int slot;private static string name="Meu perfil";
    /// <summary>
    /// Each key has the form "Section/Key" and is matched to Labels by index.
    /// </summary>
    private static readonly string[] Keys={"Jogador/Invencivel","Jogador/StaminaInfinitaEmPe","Jogador/ForcaAmpliada","Jogador/AlcanceAmpliado","Jogador/IgnoradoPelosInimigos","Jogador/EvitarQuedas","Movimento/CorrerAgachado","Movimento/StaminaInfinitaAgachado","Voo/SaltosIlimitados","Pessoal/VelocidadePersonalizada","Pessoal/MultiplicadorVelocidade"};
    private static readonly string[] Labels={"Invencível","Fôlego infinito","Superforça","Pegar de longe","Invisível à IA","Evitar quedas","Correr agachado","Fôlego agachado","Saltos ilimitados","Velocidade personalizada","Multiplicador de velocidade"};
    [Serializable]private sealed class Entry{public string key;public string value;}
    [Serializable]private sealed class Saved{public string name;public Entry[] entries;}
    private sealed class Setting{internal string Key,Label;internal bool Host;internal ConfigEntryBase Config;}
    internal static void Initialize(ConfigFile config)
    {
        settings.Clear();
        for(int i=0;i<Keys.Length;i++)
        {
            var key=Keys[i];ConfigEntryBase value=config.FirstOrDefault(p=>p.Key.Section+"/"+p.Key.Key==key).Value;
            // Indexes 2 and 4 are the host-only settings.
            if(value!=null)settings.Add(new Setting{Key=key,Label=Labels[i],Config=value,Host=i==2||i==4});
        }
        // Binds Slot1 to Slot5 with an empty default; an empty slot keeps the load button
        // disabled.
        slots=Enumerable.Range(1,5).Select(i=>config.Bind("Perfis pessoais","Slot"+i,"","Perfil pessoal salvo pelo R.O.P.E. Não altera progresso nem rede.")).ToArray();
    }
    private static Saved Capture(string title)=>new Saved{name=title,entries=settings.Select(s=>new Entry{key=s.Key,value=s.Config.GetSerializedValue()}).ToArray()};
    private static Saved BuiltIn(int mode)
    {
        // Mode 0 sets every flag false and the multiplier to 1. Mode 1 turns on only keys
        // containing Stamina, CorrerAgachado, SaltosIlimitados or AlcanceAmpliado. Mode 2 sets
        // every flag true and the multiplier to 2. For example, mode 1 gives "Jogador/Invencivel"
        // "false" but "Voo/SaltosIlimitados" "true".
        return new Saved{name=new[]{"Normal","Exploração","Caos"}[mode],entries=settings.Select(s=>(s.Key.EndsWith("MultiplicadorVelocidade")?
            new Entry{key=s.Key,value=mode==2?"2":"1"}:
            new Entry{key=s.Key,value=mode!=2&&!(mode==1&&(s.Key.Contains("Stamina")||s.Key.Contains("CorrerAgachado")||s.Key.Contains("SaltosIlimitados")||s.Key.Contains("AlcanceAmpliado")))?"false":"true"})).ToArray()};
    }
    private static bool Parse(Setting setting,string serialized,out object value)
    {
        value=null;
        // Only bool and float settings can parse. Floats use the invariant culture, so "1.5" reads
        // as 1.5 under any locale, and NaN or infinity is rejected.
        if(setting.Config.SettingType==typeof(bool)&&bool.TryParse(serialized,out bool parsedBoolean))value=parsedBoolean;
        else if(setting.Config.SettingType==typeof(float)&&float.TryParse(serialized,NumberStyles.Float,CultureInfo.InvariantCulture,out float parsedFloat)&&!float.IsNaN(parsedFloat)&&!float.IsInfinity(parsedFloat))value=parsedFloat;
        // A value must also pass the entry's AcceptableValues check when one is declared.
        return value!=null&&(setting.Config.Description.AcceptableValues==null||setting.Config.Description.AcceptableValues.IsValid(value));
    }
    private static List<KeyValuePair<Setting,object>> Changes()
    {
        var result=new List<KeyValuePair<Setting,object>>();
        if(preview==null||preview.entries==null)return result;
        // At most 32 entries are read, matching the cap LoadSlot enforces.
        foreach(var entry in preview.entries.Take(32))
        {
            if(entry==null)continue;
            var setting=settings.FirstOrDefault(x=>x.Key==entry.key);
            // Drops unknown keys, unparseable values and values equal to the current ones, and
            // keeps only the first change per setting. Equals compares the boxed values by value.
            if(setting!=null&&Parse(setting,entry.value,out var value)&&!Equals(setting.Config.BoxedValue,value)&&!result.Any(p=>ReferenceEquals(p.Key,setting)))result.Add(new KeyValuePair<Setting,object>(setting,value));
        }
        return result;
    }
    private static string Display(object value)=>value is bool?(bool)value?"Ligado":"Desligado":Convert.ToString(value,CultureInfo.InvariantCulture);
    private static void Apply()
    {
        var changes=Changes();int applied=0,skipped=0;
        // Changes is recomputed at click time, so host status is checked again here and host-only
        // changes are counted as skipped.
        foreach(var change in changes)if(change.Key.Host&&!RuntimeSupport.IsHost)skipped++;else{change.Key.Config.BoxedValue=change.Value;applied++;}
        RuntimeSupport.Status=applied+" ajuste(s) aplicado(s)."+(skipped>0?" "+skipped+" ajuste(s) de anfitrião ignorado(s).":"");
        preview=null;
    }
    private static void LoadSlot()
    {
        try
        {
            // Text over 16000 characters is rejected before parsing; any exception, including one
            // from JsonUtility, reaches the catch.
            string raw=slots[slot].Value;if(raw.Length>16000)throw new FormatException();
            var saved=JsonUtility.FromJson<Saved>(raw);
            // A single bad entry rejects the whole profile.
            if(saved==null||saved.entries==null||saved.entries.Length>32||saved.entries.Any(e=>e==null||string.IsNullOrEmpty(e.key)||e.value==null))throw new FormatException();
            foreach(var entry in saved.entries)
            {
                var setting=settings.FirstOrDefault(s=>s.Key==entry.key);
                // Unknown keys are allowed, but a known key with an unparseable value rejects the
                // profile.
                if(setting!=null&&!Parse(setting,entry.value,out _))throw new FormatException();
            }
            preview=saved;
        }
        catch{preview=null;RuntimeSupport.Status="Este espaço ainda não tem um perfil válido.";}
    }
    internal static void DrawPanel()
    {
        HudTheme.Section("Seu jeito de jogar","Escolha e confira antes de aplicar.");
        GUILayout.BeginHorizontal();
        for(int i=0;i<3;i++)
        {
            int mode=i;string modeName=new[]{"Normal","Exploração","Caos"}[i];
            // A loaded slot whose name equals a preset name also highlights that preset.
            HudTheme.Button(modeName,()=>preview=BuiltIn(mode),true,preview!=null&&preview.name==modeName);
        }
        GUILayout.EndHorizontal();
        if(preview!=null)
        {
            // The name comes from stored text, so it is cleaned and cut to 32 characters.
            string previewName=RuntimeSupport.Clean(preview.name);if(previewName.Length>32)previewName=previewName.Substring(0,32);
            HudTheme.BeginCard();
            HudTheme.Section("Conferir · "+previewName);
            // Host-only changes are hidden for non-hosts, so Apply stays disabled when only those
            // remain.
            var changes=Changes().Where(c=>!c.Key.Host||RuntimeSupport.IsHost).ToList();
            foreach(var change in changes)GUILayout.Label(L.T(change.Key.Label)+": "+L.T(Display(change.Key.Config.BoxedValue))+" → "+L.T(Display(change.Value)));
            if(changes.Count==0)HudTheme.Hint("Seus ajustes já correspondem a este perfil.");
            GUILayout.BeginHorizontal();HudTheme.Button("Aplicar mudanças",Apply,changes.Count>0,true);HudTheme.Button("Cancelar",()=>preview=null);GUILayout.EndHorizontal();
            HudTheme.EndCard();
        }
        GUILayout.Space(12);
        HudTheme.BeginCard();
        HudTheme.Section("Meus perfis","Guarde seus ajustes e confira antes de reaplicar.");
        slot=HudTheme.Tabs(slot,new[]{"1","2","3","4","5"});
        HudTheme.Hint("Nome do perfil");name=RuntimeSupport.TextField("ProfileName",name,32);
        GUILayout.BeginHorizontal();
        // A blank name falls back to the default. The current values of every resolved setting are
        // saved, not the preview.
        HudTheme.Button("Salvar neste espaço",()=>{slots[slot].Value=JsonUtility.ToJson(Capture(string.IsNullOrWhiteSpace(name)?"Meu perfil":name.Trim()));RuntimeSupport.Status="Perfil guardado no espaço "+(slot+1)+".";});
        HudTheme.Button("Conferir salvo",LoadSlot,!string.IsNullOrEmpty(slots[slot].Value));
        GUILayout.EndHorizontal();
        HudTheme.Hint("Guarda poderes e movimento, sem alterar seu progresso.");
        HudTheme.EndCard();
    }
    /// <summary>
    /// Slot bindings are left untouched; Initialize rebuilds settings.
    /// </summary>
    internal static void Shutdown(){settings.Clear();preview=null;}
}
