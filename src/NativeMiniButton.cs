/*
 * Shows one of the game's inventory buttons as an icon while keeping the button itself. The
 * constructor records its CanvasGroup values, label flags and tooltip fields, adding a CanvasGroup
 * or UITooltip only if one is missing. It then hides the labels, adds a child Image with the glyph
 * and registers RefreshVisibility on Canvas.willRenderCanvases. Before each canvas render, that
 * handler hides the button unless it is requested, QuickDeposit is active and no overlay is open.
 * Restore unregisters the handler and puts back or destroys everything the constructor changed.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUnified
{
    /// <summary>A native inventory button shown as an icon with a tooltip; everything it changes can be restored.</summary>
    internal sealed class NativeMiniButton
    {
        private readonly Button button;
        private readonly InventoryGui gui;
        private readonly NativeRectAnchor pose;
        private readonly CanvasGroup group;
        /// <summary>
        /// True when the CanvasGroup was added here, so Restore destroys it instead of keeping it.
        /// </summary>
        private readonly bool ownGroup;
        private readonly float oldAlpha;
        private readonly bool oldInteractable;
        private readonly bool oldBlocks;
        private readonly TMP_Text[] labels;
        /// <summary>
        /// Original enabled flag of each label, in the same order as labels.
        /// </summary>
        private readonly bool[] enabled;
        private readonly GameObject icon;
        private readonly UITooltip tip;
        private readonly bool ownTip;
        private readonly bool tipEnabled;
        private readonly string oldText;
        private readonly string oldTopic;
        private readonly GameObject oldPrefab;
        private readonly Image image;
        private readonly InventoryGlyph glyph;
        /// <summary>
        /// Starts visible; only SetVisible changes it.
        /// </summary>
        private bool requested=true;

        internal Button Button{ get{ return button; } }
        internal Rect OriginalBounds{ get{ return pose.Bounds; } }

        internal NativeMiniButton(InventoryGui gui,Button source,
            InventoryGlyph glyph,string text,string topic)
        {
            this.gui=gui;
            this.button=source;
            pose=new NativeRectAnchor(source.transform as RectTransform);
            group=source.GetComponent<CanvasGroup>();
            ownGroup=!group;
            if(ownGroup)group=source.gameObject.AddComponent<CanvasGroup>();
            oldAlpha=group.alpha;
            oldInteractable=group.interactable;
            oldBlocks=group.blocksRaycasts;
            labels=source.GetComponentsInChildren<TMP_Text>(true);
            enabled=labels.Select(delegate(TMP_Text t)
            {
                return t.enabled;
            }).ToArray();
            foreach(var label in labels)
                label.enabled=false;

            this.glyph=glyph;
            icon=new GameObject("VU native button icon",
                typeof(RectTransform),typeof(Image));
            icon.layer=source.gameObject.layer;
            icon.transform.SetParent(source.transform,false);
            var rt=(RectTransform)icon.transform;
            rt.anchorMin=Vector2.zero;rt.anchorMax=Vector2.one;
            // Stretches the icon over the button, inset 2 pixels on every side.
            rt.offsetMin=new Vector2(2,2);rt.offsetMax=new Vector2(-2,-2);
            image=icon.GetComponent<Image>();
            image.sprite=InventoryGlyphs.Get(glyph);
            // The icon ignores raycasts, so clicks still reach the button.
            image.preserveAspect=true;image.raycastTarget=false;
            tip=source.GetComponent<UITooltip>();ownTip=!tip;
            if(ownTip)tip=source.gameObject.AddComponent<UITooltip>();
            oldText=tip.m_text;oldTopic=tip.m_topic;
            oldPrefab=tip.m_tooltipPrefab;
            tipEnabled=tip.enabled;
            tip.m_tooltipPrefab=InventoryTips.Template(gui,source);
            tip.Set(topic,text,null,default(Vector2));
            // The tooltip stays disabled when InventoryTips returns no template.
            tip.enabled=tip.m_tooltipPrefab!=null;
            // The static event keeps this instance referenced until Restore removes the handler.
            Canvas.willRenderCanvases+=RefreshVisibility;
        }

        internal void SetVisible(bool visible)
        {
            requested=visible;
            RefreshVisibility();
        }

        private void RefreshVisibility()
        {
            // Does nothing once the CanvasGroup has been destroyed.
            if(!group)return;
            bool show=requested && Modules.Active("QuickDeposit") &&
                InventoryLayers.Available(gui);
            // Hides by alpha and by switching off interaction and raycast blocking rather than
            // deactivating the object; values are written only when they differ.
            float alpha=show?oldAlpha:0f;
            if(group.alpha!=alpha)group.alpha=alpha;
            bool interactable=show && oldInteractable;
            bool blocks=show && oldBlocks;
            if(group.interactable!=interactable)group.interactable=interactable;
            if(group.blocksRaycasts!=blocks)group.blocksRaycasts=blocks;
        }

        /// <summary>
        /// Also re-fetches the glyph, since after a Reset or an appearance change Get returns a
        /// different sprite.
        /// </summary>
        internal void Place(Rect screen)
        {
            SetVisible(true);
            var sprite=InventoryGlyphs.Get(glyph);
            if(image.sprite!=sprite)image.sprite=sprite;
            pose.Place(screen);
        }

        internal void Restore()
        {
            // Unregistered first so no render callback changes the group while it is being
            // restored.
            Canvas.willRenderCanvases-=RefreshVisibility;
            pose.Restore();
            if(group)
            {
                group.alpha=oldAlpha;
                group.interactable=oldInteractable;
                group.blocksRaycasts=oldBlocks;
                if(ownGroup)UnityEngine.Object.Destroy(group);
            }
            // Labels and the tooltip are touched only while the button object still exists.
            if(button)
            {
                for(int i=0;i<labels.Length;i++)
                    if(labels[i])labels[i].enabled=enabled[i];
                if(tip)
                {
                    if(ownTip)
                        UnityEngine.Object.Destroy(tip);
                    else
                    {
                        tip.m_text=oldText;tip.m_topic=oldTopic;
                        tip.m_tooltipPrefab=oldPrefab;tip.enabled=tipEnabled;
                    }
                }
            }
            if(icon)
            {
                // Deactivated first because Destroy takes effect only at the end of the frame.
                icon.SetActive(false);
                UnityEngine.Object.Destroy(icon);
            }
        }
    }
}
