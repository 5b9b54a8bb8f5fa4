Attribute VB_Name = "CaldaRen"
' The VBA module of CaldaRen.xlam: it keeps the add-in's Manager and forwards the shortcut
' macros and the ribbon callbacks to it. Excel calls RibbonOnLoad when the workbook opens, before
' the Manager has run CaldaRenInit, so the ribbon is kept until then.
Option Explicit

Private manager As Object
Private ribbon As IRibbonUI

Public Sub CaldaRenInit(m As Object)
    Set manager = m
    If Not ribbon Is Nothing Then manager.RibbonOnLoad ribbon
End Sub

Public Sub CaldaRenExplore()
    If Not manager Is Nothing Then manager.Explore
End Sub

Public Sub CaldaRenGoBack()
    If Not manager Is Nothing Then manager.GoBack
End Sub

Public Sub RibbonOnLoad(r As IRibbonUI)
    Set ribbon = r
    If Not manager Is Nothing Then manager.RibbonOnLoad r
End Sub

Public Sub RibbonCommand(control As IRibbonControl)
    If Not manager Is Nothing Then manager.RibbonCommand control
End Sub

Public Sub RibbonGetButtonVisible(control As IRibbonControl, ByRef visible)
    visible = False
    If Not manager Is Nothing Then visible = manager.RibbonGetButtonVisible(control)
End Sub
