/*
 * Builds a layer of buttons on the inventory screen that a module owns. Screen rectangles use a
 * top-left origin, and the code converts them to canvas-local positions. InventoryPanel creates a
 * full-size root under the inventory, and Add builds styled buttons from an optional template. The
 * panel's visibility is rechecked each time the canvas renders, and Destroy must be called to
 * remove that hook. The static helpers measure rectangles on screen, place popups inside the
 * screen and position any RectTransform.
 */
using System;using System.Collections.Generic;using UnityEngine;using UnityEngine.UI;using TMPro;
namespace ValheimUnified{
 /// <summary>
 /// Handle to one created button. ScreenRect keeps the last rectangle passed to Place.
 /// </summary>
 internal sealed class InventoryButton{internal InventoryPanel Owner;internal RectTransform Rect;internal Button Button;internal TMP_Text Label;internal Image Icon;internal UITooltip Tip;internal Rect ScreenRect;
  /// <summary>
  /// The y values are flipped with Screen.height, so y 100 on a 1080 screen becomes 980. The
  /// anchors sit on the root's pivot and the pivot is the top-left corner, so anchoredPosition is
  /// that corner. Height is min.y minus max.y because local y grows upward.
  /// </summary>
  internal void Place(Rect screen){ScreenRect=screen;var canvas=Owner.Canvas;var camera=canvas.renderMode==RenderMode.ScreenSpaceOverlay?null:canvas.worldCamera;Vector2 min,max;RectTransformUtility.ScreenPointToLocalPointInRectangle(Owner.Rect,new Vector2(screen.x,Screen.height-screen.y),camera,out min);RectTransformUtility.ScreenPointToLocalPointInRectangle(Owner.Rect,new Vector2(screen.xMax,Screen.height-screen.yMax),camera,out max);Rect.anchorMin=Rect.anchorMax=Owner.Rect.pivot;Rect.pivot=new Vector2(0,1);Rect.anchoredPosition=min;Rect.sizeDelta=new Vector2(max.x-min.x,min.y-max.y);}
  internal void Show(bool show){if(Rect.gameObject.activeSelf!=show)Rect.gameObject.SetActive(show);}
  /// <summary>
  /// When a sprite is given, the label is blanked and the text appears only in the tooltip. A
  /// selected button gets an amber normal colour.
  /// </summary>
  internal void Set(string text,Sprite sprite=null,bool selected=false,string topic=""){Label.text=sprite?"":text;Icon.sprite=sprite;Icon.gameObject.SetActive(sprite);Tip.Set(topic,text,null,default(Vector2));var colors=Button.colors;colors.normalColor=selected?new Color(1,.78f,.3f):Color.white;Button.colors=colors;}
 }
 /// <summary>
 /// requested starts true, so a new panel shows as soon as its module and the inventory layer allow
 /// it.
 /// </summary>
 internal sealed class InventoryPanel{internal InventoryGui Gui;internal GameObject Root;internal RectTransform Rect;internal Canvas Canvas;private readonly string module;internal readonly List<InventoryButton>Buttons=new List<InventoryButton>();bool requested=true;
  /// <summary>
  /// The canvas falls back to the one above the crafting panel, and the parent falls back through
  /// the inventory root, the gui and the canvas. The root stretches to fill its parent.
  /// </summary>
  internal InventoryPanel(InventoryGui gui,string name,string owner){Gui=gui;module=owner;Canvas=gui.GetComponentInParent<Canvas>();if(!Canvas)Canvas=gui.m_crafting.GetComponentInParent<Canvas>();if(!Canvas)throw new InvalidOperationException("Inventory canvas unavailable");Root=new GameObject("VU "+name,typeof(RectTransform));Root.layer=Canvas.gameObject.layer;var parent=gui.m_inventoryRoot as RectTransform;if(!parent)parent=gui.transform as RectTransform;if(!parent)parent=Canvas.transform as RectTransform;Root.transform.SetParent(parent,false);Rect=(RectTransform)Root.transform;Rect.anchorMin=Vector2.zero;Rect.anchorMax=Vector2.one;Rect.offsetMin=Rect.offsetMax=Vector2.zero;InventoryLayers.Place(gui,Rect);Canvas.willRenderCanvases+=RefreshVisibility;}
  internal InventoryButton Add(Button template,string text,Action action){var go=new GameObject("VU button",typeof(RectTransform),typeof(Image),typeof(Button));go.layer=Root.layer;go.transform.SetParent(Root.transform,false);var image=go.GetComponent<Image>();var source=template?template.targetGraphic as Image:null;if(!source&&template)source=template.GetComponent<Image>();if(source){image.sprite=source.sprite;image.type=source.type;image.color=source.color;image.material=source.material;}
   // Clicks do nothing unless InventoryLayers.Available passes. The action runs through
   // Modules.Run under the owning module. Navigation is turned off so the button is not reached by
   // controller or keyboard navigation.
   var button=go.GetComponent<Button>();button.targetGraphic=image;if(template){button.transition=template.transition;button.colors=template.colors;button.spriteState=template.spriteState;}button.navigation=new Navigation{mode=Navigation.Mode.None};button.onClick.AddListener(()=>{if(InventoryLayers.Available(Gui))Modules.Run(module,action);});
   // The label style comes from the template's text or, failing that, from the craft tab's text.
   var textSource=template?template.GetComponentInChildren<TMP_Text>(true):null;if(!textSource)textSource=Gui.m_tabCraft.GetComponentInChildren<TMP_Text>(true);var label=UiText.Create("label",go.transform,textSource);
   var labelObject=label.gameObject;labelObject.layer=Root.layer;if(textSource){label.color=textSource.color;label.fontStyle=textSource.fontStyle;}else label.color=new Color(1,.8f,.35f);label.text=text;label.alignment=TextAlignmentOptions.Center;label.enableAutoSizing=true;label.fontSizeMin=10;label.fontSizeMax=20;label.raycastTarget=false;var labelRect=(RectTransform)labelObject.transform;labelRect.anchorMin=Vector2.zero;labelRect.anchorMax=Vector2.one;labelRect.offsetMin=new Vector2(4,2);labelRect.offsetMax=new Vector2(-4,-2);
   var iconObject=new GameObject("icon",typeof(RectTransform),typeof(Image)){layer=Root.layer};iconObject.transform.SetParent(go.transform,false);var icon=iconObject.GetComponent<Image>();icon.raycastTarget=false;icon.preserveAspect=true;var iconRect=(RectTransform)iconObject.transform;iconRect.anchorMin=Vector2.zero;iconRect.anchorMax=Vector2.one;iconRect.offsetMin=new Vector2(2,2);iconRect.offsetMax=new Vector2(-2,-2);iconObject.SetActive(false);
   // The tooltip is disabled when no tooltip prefab can be found.
   var tip=go.AddComponent<UITooltip>();tip.m_text=text;tip.m_tooltipPrefab=InventoryTips.Template(Gui,template);tip.enabled=tip.m_tooltipPrefab!=null;var item=new InventoryButton{Owner=this,Rect=(RectTransform)go.transform,Button=button,Label=label,Icon=icon,Tip=tip};Buttons.Add(item);return item;}
  internal void SetVisible(bool show){requested=show;RefreshVisibility();}
  /// <summary>
  /// Runs on every canvas render. Any exception hides the root and reports a fault for the module.
  /// </summary>
  void RefreshVisibility(){if(!Root)return;try{bool show=requested&&Modules.Active(module)&&InventoryLayers.Available(Gui);if(Root.activeSelf!=show)Root.SetActive(show);}catch(Exception ex){Root.SetActive(false);Modules.Fault(module,"InventoryLayer",ex);}}
  /// <summary>
  /// Unsubscribing first stops later renders from calling RefreshVisibility on a destroyed root.
  /// </summary>
  internal void Destroy(){Canvas.willRenderCanvases-=RefreshVisibility;if(Root){Root.SetActive(false);UnityEngine.Object.Destroy(Root);}Buttons.Clear();Root=null;}
  static readonly Vector3[]corners=new Vector3[4];
  /// <summary>
  /// Corners 0 and 2 are bottom-left and top-right. Example: screen points (100,200) and (300,260)
  /// on a 1080 screen give Rect(100,820,200,60). The corners buffer is shared between calls.
  /// </summary>
  internal static Rect Bounds(RectTransform root){var c=corners;root.GetWorldCorners(c);var canvas=root.GetComponentInParent<Canvas>();var camera=canvas&&canvas.renderMode!=RenderMode.ScreenSpaceOverlay?canvas.worldCamera:null;var min=RectTransformUtility.WorldToScreenPoint(camera,c[0]);var max=RectTransformUtility.WorldToScreenPoint(camera,c[2]);return new Rect(min.x,Screen.height-max.y,max.x-min.x,max.y-min.y);}
  /// <summary>
  /// Places the popup 3 px below the button and flips it above if it would pass the bottom margin.
  /// Example: screen height 1080, a button spanning 1000 to 1040 and a height of 200 give y=797.
  /// The size is capped at the screen minus 8, and the position is clamped to a 4 px margin.
  /// </summary>
  internal static Rect Popup(Rect button,float width,float height,float screenWidth,float screenHeight){width=Math.Min(width,Math.Max(1,screenWidth-8));height=Math.Min(height,Math.Max(1,screenHeight-8));var y=button.yMax+3;if(y+height>screenHeight-4)y=button.y-height-3;return new Rect(Mathf.Clamp(button.x,4,Math.Max(4,screenWidth-width-4)),Mathf.Clamp(y,4,Math.Max(4,screenHeight-height-4)),width,height);}
  /// <summary>
  /// Same conversion as InventoryButton.Place, done relative to the rect's own parent. Nothing
  /// happens if the parent is not a RectTransform.
  /// </summary>
  internal static void Place(RectTransform rect,Canvas canvas,Rect screen){var parent=rect.parent as RectTransform;if(!parent)return;var camera=canvas&&canvas.renderMode!=RenderMode.ScreenSpaceOverlay?canvas.worldCamera:null;Vector2 min,max;RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,new Vector2(screen.x,Screen.height-screen.y),camera,out min);RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,new Vector2(screen.xMax,Screen.height-screen.yMax),camera,out max);rect.anchorMin=rect.anchorMax=parent.pivot;rect.pivot=new Vector2(0,1);rect.anchoredPosition=min;rect.sizeDelta=new Vector2(max.x-min.x,min.y-max.y);}
 }
}
