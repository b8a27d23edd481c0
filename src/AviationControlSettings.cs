/*
 * Adds a block of aviation key-binding rows, a heading and a reset button below the native
 * keyboard-and-mouse controls list, and can take them out again. Install hooks three methods of
 * the native tab: opening it queues a coroutine that waits one frame, then builds the rows and
 * rewires gamepad navigation; enabling keys is mirrored onto the reset button; destroying the tab
 * drops its record. Each built tab gets a Rows record in a shared static list that stores what was
 * created and what was changed. A failed build and RemoveAll use that record to restore the native
 * layout, key list and navigation. The pending set allows one queued build per tab and lets
 * RemoveAll or destruction cancel it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Valheim.SettingsGui;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValheimAviation
{
    internal static class AviationControlSettings
    {
        /// <summary>
        /// Holds one record per settings tab that has received aviation rows. AddRows,
        /// WireNavigation and OnEnableKeys find a tab's record here by its Tab field.
        /// </summary>
        private static readonly List<Rows> instances=new List<Rows>();
        /// <summary>
        /// Both private members are looked up once by name. keysField reads the tab's own list of
        /// key rows, and AddRows appends the aviation KeySettings to that list before calling
        /// UpdateBindings.
        /// </summary>
        private static readonly FieldInfo keysField=AccessTools.Field(typeof(KeyboardMouseSettings),"m_keys");
        private static readonly MethodInfo bindDialog=AccessTools.Method(typeof(KeyboardMouseSettings),"OpenBindDialog");
        /// <summary>
        /// EnableKeys and OnTabOpen get postfixes. OnDestroy gets a prefix, so the tab's record is
        /// dropped before the native teardown runs.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(KeyboardMouseSettings),"OnTabOpen"),null,new HarmonyMethod(typeof(AviationControlSettings),nameof(OnTabOpen)));
            harmony.Patch(AccessTools.Method(typeof(KeyboardMouseSettings),"EnableKeys"),null,new HarmonyMethod(typeof(AviationControlSettings),nameof(OnEnableKeys)));
            harmony.Patch(AccessTools.Method(typeof(KeyboardMouseSettings),"OnDestroy"),new HarmonyMethod(typeof(AviationControlSettings),nameof(OnDestroyed)));
        }
        /// <summary>
        /// Holds tabs whose build coroutine is started but has not yet run. An entry is taken out
        /// by the coroutine itself, by OnDestroyed or by RemoveAll, and the coroutine builds only
        /// if it still finds its tab here.
        /// </summary>
        private static readonly HashSet<KeyboardMouseSettings> pending=new HashSet<KeyboardMouseSettings>();
        private static IEnumerator AddAfterLayout(KeyboardMouseSettings tab,Button backButton,Button okButton)
        {
            // Waiting one frame lets the freshly opened tab finish its own layout before rows are
            // measured and placed.
            yield return null;
            // If the entry is already gone, the tab was destroyed or RemoveAll ran in the
            // meantime, so nothing is built.
            if(!pending.Remove(tab)) yield break;
            if(tab==null || !tab.isActiveAndEnabled) yield break;
            // Errors are logged, not rethrown. By the time an exception from AddRows reaches here,
            // AddRows has already undone its own changes.
            try
            {
                AddRows(tab);
                WireNavigation(tab,backButton,okButton);
            }
            catch(Exception e)
            {
                Debug.LogError("AVIATION_CONTROLS_UI_FAILED: "+e);
            }
        }
        internal static void AddRows(KeyboardMouseSettings __instance)
        {
            // Building twice on one tab would duplicate the rows, so a tab that already has a
            // record is left alone.
            if(instances.Any(s=>s.Tab==__instance)) return;
            List<KeySetting> keys=(List<KeySetting>)keysField.GetValue(__instance);
            // Row 0 serves as the template, and the bottom rows of both columns are needed as
            // navigation anchors, so at least two rows are required.
            if(keys==null || keys.Count<2) throw new InvalidOperationException("Native controls row template unavailable");
            ScrollRect scroll=__instance.GetComponentInChildren<ScrollRect>(true);
            if(scroll==null || scroll.content==null) throw new InvalidOperationException("Native Controls scroll content unavailable");
            int secondColumnStart=(int)AccessTools.Field(typeof(KeyboardMouseSettings),"m_keyRows").GetValue(__instance);
            // m_keyRows is used as the index of the first row of the second column, so secondColumnStart-1
            // is the bottom of the first column and the last key is the bottom of the second.
            if(secondColumnStart<1 || secondColumnStart>=keys.Count) throw new InvalidOperationException("Native Controls columns changed");
            // Layout is forced up to date so the measurements below read the settled native
            // geometry.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);
            Debug.Log("AVIATION_CONTROLS_LAYOUT: active="+__instance.gameObject.activeInHierarchy+" content="+scroll.content.rect+" scale="+scroll.content.lossyScale+" rows="+keys.Count+" template="+keys[0].m_keyTransform.rect+" drivers="+string.Join(",",scroll.content.GetComponents<Component>().Select(c=>c.GetType().Name)));
            Rows state=new Rows
            {
                Tab=__instance,
                Keys=keys,
                Content=scroll.content,
                Size=scroll.content.sizeDelta,
                Position=scroll.content.anchoredPosition,
                PreviousBottom=new Button[]
                {
                    keys[secondColumnStart-1].m_keyTransform.GetComponentInChildren<Button>(true),
                    keys[keys.Count-1].m_keyTransform.GetComponentInChildren<Button>(true)
                }
            };
            // The native rows' world positions are stored before the layout drivers are disabled
            // and the content is resized. This lets the native rows be pinned back in place
            // afterwards.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);
            RectTransform template=keys[0].m_keyTransform;
            foreach(KeySetting s in keys)
                state.NativePositions[s.m_keyTransform]=s.m_keyTransform.position;
            // Layout groups and size fitters on the content are switched off, and their enabled
            // state is kept. Otherwise they could rearrange the new rows or undo the manual
            // resize.
            foreach(Behaviour c in scroll.content.GetComponents<Behaviour>())
                if(c is LayoutGroup || c is ContentSizeFitter)
                {
                    state.Layout[c]=c.enabled;
                    c.enabled=false;
                }

            // Row pitch is the template height plus 12, and never less than 44. A 30-unit template
            // gives 44; a 40-unit template gives 52.
            float rowHeight=Mathf.Max(template.rect.height+12f,44f);
            // nativeBottom ends as the lowest y, in the content's local space, reached by the
            // content rect or by any corner of a native row.
            float nativeBottom=scroll.content.rect.yMin;
            Vector3[] corners=new Vector3[4];
            foreach(KeySetting setting in keys)
            {
                setting.m_keyTransform.GetWorldCorners(corners);
                nativeBottom=Mathf.Min(nativeBottom,corners.Min(c=>scroll.content.InverseTransformPoint(c).y));
            }

            List<Vector3> positions=new List<Vector3>();
            List<GameObject> created=new List<GameObject>();
            try
            {
                for(int i=0;i<AviationInput.Names.Length;i++)
                {
                    // created tracks every spawned object so the catch block can destroy them if a
                    // later step fails.
                    RectTransform row=UnityEngine.Object.Instantiate(template.gameObject,scroll.content,false).GetComponent<RectTransform>();
                    created.Add(row.gameObject);
                    foreach(Behaviour behaviour in row.GetComponents<Behaviour>())
                        if(behaviour is LayoutGroup || behaviour is ContentSizeFitter) behaviour.enabled=false;
                    (row.GetComponent<LayoutElement>() ?? row.gameObject.AddComponent<LayoutElement>()).ignoreLayout=true;
                    row.name=AviationInput.Name(AviationInput.Names[i]);
                    row.anchorMin=row.anchorMax=new Vector2(0f,1f);
                    row.sizeDelta=template.rect.size;
                    // Row centres start 90 units below the native rows and step down by rowHeight.
                    // With rowHeight 44, row 0 sits at nativeBottom-112 and row 1 at
                    // nativeBottom-156. The point is kept in world space because the content is
                    // resized and moved before the rows are placed.
                    Vector3 local=new Vector3(scroll.content.rect.center.x,nativeBottom-90f-rowHeight*(i+.5f),0f);
                    positions.Add(scroll.content.TransformPoint(local));
                    Button button=row.GetComponentInChildren<Button>(true);
                    // The label is the row's first text that is not inside the button, so the
                    // button's own text is skipped.
                    TMP_Text label=row.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t=>!t.transform.IsChildOf(button.transform));
                    if(label==null) throw new InvalidOperationException("Native Controls row label changed");
                    label.text=AviationInput.Labels[i];
                    row.pivot=new Vector2(.5f,.5f);
                    // Width is capped at 640 and keeps a 40-unit margin inside narrower content.
                    // The label fills the left 52%, right-aligned, and the button spans from 56%
                    // to the right edge.
                    row.sizeDelta=new Vector2(Mathf.Min(640f,scroll.content.rect.width-40f),template.rect.height);
                    Place(label.rectTransform,new Vector2(0f,0f),new Vector2(.52f,1f));label.alignment=TextAlignmentOptions.MidlineRight;
                    Place((RectTransform)button.transform,new Vector2(.56f,0f),new Vector2(1f,1f));

                    KeySetting key=new KeySetting
                    {
                        m_keyName=row.name,
                        m_keyTransform=row,
                        m_blockedButtons=new KeyCode[] { KeyCode.Escape }
                    };
                    // A fresh event drops any persistent listeners copied from the template. The
                    // new listener calls the tab's OpenBindDialog with this row's own KeySetting.
                    button.onClick=new Button.ButtonClickedEvent();
                    button.onClick.AddListener(()=>bindDialog.Invoke(__instance,new object[] { key }));
                    state.Added.Add(key);
                }

                // The heading is cloned from the template row's label so it keeps the native text
                // style.
                TMP_Text headingTemplate=template.GetComponentsInChildren<TMP_Text>(true).First(
                    t=>!t.transform.IsChildOf(template.GetComponentInChildren<Button>(true).transform));
                state.Heading=UnityEngine.Object.Instantiate(headingTemplate.gameObject,scroll.content,false);created.Add(state.Heading);state.Heading.name="AviationKeyBindsHeading";
                TMP_Text heading=state.Heading.GetComponent<TMP_Text>();heading.text="Aviation Key Binds";heading.alignment=TextAlignmentOptions.Center;heading.raycastTarget=false;
                {
                    RectTransform rect=heading.rectTransform;rect.anchorMin=rect.anchorMax=new Vector2(.5f,1f);
                    rect.pivot=new Vector2(.5f,.5f);rect.sizeDelta=new Vector2(340f,rowHeight);
                    (state.Heading.GetComponent<LayoutElement>()??state.Heading.AddComponent<LayoutElement>()).ignoreLayout=true;
                    Vector3 world=scroll.content.TransformPoint(new Vector3(scroll.content.rect.center.x-150f,nativeBottom-42f,0f));

                    // The native reset button is found as the button whose serialized click
                    // handlers include a method named ResetBindings. If none matches, the
                    // template's row button is cloned instead.
                    Button nativeButton=__instance.GetComponentsInChildren<Button>(true).FirstOrDefault(b=>Enumerable.Range(0,b.onClick.GetPersistentEventCount()).Any(i=>b.onClick.GetPersistentMethodName(i)=="ResetBindings")) ?? template.GetComponentInChildren<Button>(true);
                    state.Reset=UnityEngine.Object.Instantiate(nativeButton,scroll.content,false);created.Add(state.Reset.gameObject);state.Reset.name="AviationResetBindings";
                    state.Reset.onClick=new Button.ButtonClickedEvent();
                    // Clicks are ignored while a rebind is active. Otherwise aircraft bindings are
                    // reset and the tab's UpdateBindings is called.
                    state.Reset.onClick.AddListener(()=>{if(ZInput.s_IsRebindActive)return;AviationInput.ResetAircraftBindings();AccessTools.Method(typeof(KeyboardMouseSettings),"UpdateBindings").Invoke(__instance,null);});
                    TMP_Text resetText=state.Reset.GetComponentInChildren<TMP_Text>(true);
                    resetText.text="Reset aviation keys";resetText.enableAutoSizing=true;resetText.fontSizeMin=12f;
                    RectTransform resetRect=(RectTransform)state.Reset.transform;
                    resetRect.anchorMin=resetRect.anchorMax=new Vector2(.5f,1f);
                    resetRect.pivot=new Vector2(.5f,.5f);resetRect.sizeDelta=new Vector2(280f,rowHeight);
                    (state.Reset.GetComponent<LayoutElement>()??state.Reset.gameObject.AddComponent<LayoutElement>()).ignoreLayout=true;
                    Vector3 resetWorld=scroll.content.TransformPoint(new Vector3(scroll.content.rect.center.x+180f,nativeBottom-42f,0f));

                    // extra covers any gap between the content bottom and nativeBottom, the
                    // 90-unit lead-in, all aviation rows and 24 units of padding. For content
                    // ending at nativeBottom, rowHeight 44 and four rows, that is 90+176+24 = 290.
                    float extra=scroll.content.rect.yMin-nativeBottom+90f+rowHeight*AviationInput.Names.Length+24f;
                    scroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,scroll.content.rect.height+extra);
                    // Resizing grows the content around its pivot, so shifting it down by
                    // extra*(1-pivot.y) keeps the top edge fixed. With pivot.y 1 there is no
                    // shift; with pivot.y 0 the shift is the full 290.
                    scroll.content.anchoredPosition+=Vector2.down*extra*(1f-scroll.content.pivot.y);
                    // Native rows go back to their stored world positions, and the new items are
                    // placed at the world points computed before the move.
                    foreach(var native in state.NativePositions) native.Key.position=native.Value;
                    heading.rectTransform.position=world;
                    ((RectTransform)state.Reset.transform).position=resetWorld;
                    for(int i=0;i<state.Added.Count;i++)
                        state.Added[i].m_keyTransform.position=positions[i];
                    // The new KeySettings are appended and the record is stored only after
                    // everything is placed, so UpdateBindings sees the aviation rows as well.
                    keys.AddRange(state.Added);instances.Add(state);
                    AccessTools.Method(typeof(KeyboardMouseSettings),"UpdateBindings").Invoke(__instance,null);
                    Debug.Log("AVIATION_CONTROLS_UI_READY: aircraftRows="+state.Added.Count+" totalRows="+keys.Count+" contentHeight="+scroll.content.rect.height.ToString("F0"));
                }
            }
            catch
            {
                // Any failure undoes the build. Spawned objects are destroyed; content size,
                // position, native positions and layout drivers are restored; appended keys are
                // removed; the record is dropped. The exception is then rethrown to
                // AddAfterLayout.
                foreach(GameObject g in created) if(g!=null) UnityEngine.Object.Destroy(g);
                scroll.content.sizeDelta=state.Size;scroll.content.anchoredPosition=state.Position;
                foreach(KeySetting key in state.Added) keys.Remove(key);
                foreach(var native in state.NativePositions) if(native.Key!=null) native.Key.position=native.Value;
                foreach(var behaviour in state.Layout) if(behaviour.Key!=null)behaviour.Key.enabled=behaviour.Value;
                instances.Remove(state);throw;
            }
        }

        private static void OnTabOpen(KeyboardMouseSettings __instance,Button backButton,Button okButton)
        {
            // Reopening a tab that already has rows only reapplies navigation, using the back and
            // OK buttons passed in this time.
            if(instances.Any(s=>s.Tab==__instance))
            {
                WireNavigation(__instance,backButton,okButton);
                return;
            }
            // HashSet.Add returns false when a build is already queued, so repeated opens start
            // only one coroutine.
            if(pending.Add(__instance)) __instance.StartCoroutine(AddAfterLayout(__instance,backButton,okButton));
        }
        private static void WireNavigation(KeyboardMouseSettings __instance,Button backButton,Button okButton)
        {
            // Downward navigation runs from the bottom of each native column to the reset button,
            // through the aviation rows in order, and then to the OK button. Going up, the first
            // aviation row leads to the reset button, and the back and OK buttons lead to the last
            // row.
            Rows state=instances.FirstOrDefault(s=>s.Tab==__instance);if(state==null) return;
            Button[] buttons=state.Added.Select(k=>k.m_keyTransform.GetComponentInChildren<Button>(true)).ToArray();
            for(int i=0;i<buttons.Length;i++)
            {
                SetNavigation(buttons[i],i==0?state.Reset:buttons[i-1],i+1<buttons.Length?buttons[i+1]:okButton);
                // Left and right links are cleared so horizontal input does not leave the aviation
                // list sideways.
                Navigation n=buttons[i].navigation;n.selectOnLeft=null;n.selectOnRight=null;buttons[i].navigation=n;
            }
            SetNavigation(state.Reset,state.PreviousBottom[1],buttons[0]);
            // Both column bottoms keep their up link but now lead down to the reset button.
            foreach(Button b in state.PreviousBottom) SetNavigation(b,b.navigation.selectOnUp,state.Reset);
            SetNavigation(backButton,buttons[buttons.Length-1],backButton.navigation.selectOnDown);
            SetNavigation(okButton,buttons[buttons.Length-1],okButton.navigation.selectOnDown);

            void SetNavigation(Button button,Selectable up,Selectable down)
            {
                if(button==null) return;
                // Only the first value seen for each button is kept. This way, the navigation that
                // RemoveAll restores is the one from before any rewiring, even across reopenings.
                if(!state.Navigation.ContainsKey(button)) state.Navigation.Add(button,button.navigation);
                Navigation nav=button.navigation;
                nav.mode=Navigation.Mode.Explicit;
                nav.selectOnUp=up;nav.selectOnDown=down;
                button.navigation=nav;
            }
        }
        private static void OnEnableKeys(KeyboardMouseSettings __instance,bool enable)
        {
            Rows state=instances.FirstOrDefault(s=>s.Tab==__instance);
            // The reset button follows the enable flag. The null-conditional covers tabs without a
            // record.
            if(state?.Reset!=null) state.Reset.interactable=enable;
        }
        private static void Place(RectTransform rect,Vector2 min,Vector2 max)
        {
            rect.anchorMin=min;rect.anchorMax=max;rect.offsetMin=Vector2.zero;rect.offsetMax=Vector2.zero;
        }
        private static void OnDestroyed(KeyboardMouseSettings __instance)
        {
            pending.Remove(__instance);
            // Records whose tab Unity already reports as destroyed are dropped here as well.
            instances.RemoveAll(s=>s.Tab==null || s.Tab==__instance);
        }
        internal static void RemoveAll()
        {
            // Clearing pending makes any queued coroutine stop at its pending check.
            pending.Clear();
            foreach(Rows state in instances)
            {
                // Destroyed tabs are skipped.
                if(state.Tab==null) continue;
                foreach(var nav in state.Navigation)
                    if(nav.Key!=null)nav.Key.navigation=nav.Value;
                foreach(KeySetting key in state.Added)
                {
                    state.Keys.Remove(key);
                    if(key.m_keyTransform!=null)UnityEngine.Object.Destroy(key.m_keyTransform.gameObject);
                }
                if(state.Reset!=null)UnityEngine.Object.Destroy(state.Reset.gameObject);
                if(state.Heading!=null)UnityEngine.Object.Destroy(state.Heading);
                if(state.Content!=null)
                {
                    state.Content.sizeDelta=state.Size;state.Content.anchoredPosition=state.Position;
                }
                foreach(var native in state.NativePositions) if(native.Key!=null)native.Key.position=native.Value;
                foreach(var behaviour in state.Layout) if(behaviour.Key!=null)behaviour.Key.enabled=behaviour.Value;
            }
            instances.Clear();
        }
        /// <summary>
        /// Records, per tab, what AddRows created and the original values it changed, so the build
        /// can be undone.
        /// </summary>
        private sealed class Rows
        {
            internal KeyboardMouseSettings Tab;
            internal List<KeySetting> Keys;
            internal RectTransform Content;
            internal Vector2 Size,Position;
            internal Button[] PreviousBottom;
            internal GameObject Heading;
            internal Button Reset;
            internal readonly List<KeySetting> Added=new List<KeySetting>();
            internal readonly Dictionary<Button,Navigation> Navigation=new Dictionary<Button,Navigation>();
            internal readonly Dictionary<Behaviour,bool> Layout=new Dictionary<Behaviour,bool>();
            internal readonly Dictionary<RectTransform,Vector3> NativePositions=new Dictionary<RectTransform,Vector3>();
        }
    }
}
