/*
 * Base dialog window that applies the shared theme colors and font, centers on its parent at a
 * fixed client size, stays out of the taskbar and previews keys; subclasses get two static label
 * builders.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LORVOTIA
{
 public class DarkForm : Form
 {
  public DarkForm(string title,int w,int h)
  {
   Text=title; ClientSize=new Size(w,h); StartPosition=FormStartPosition.CenterParent;
   BackColor=Theme.Bg; ForeColor=Theme.Text; Font=Theme.Body;
   MinimizeBox=false; ShowInTaskbar=false; KeyPreview=true;
   // Icon extraction can throw, and the empty catch leaves the form without an icon instead of
   // failing construction.
   try{ Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath); }catch{}
  }

  // common label builders
  protected static Label L(string t,int x,int y){ return MainForm.Lbl(t,Theme.Body,Theme.Dim,x,y); }
  protected static Label H(string t,int x,int y){ return MainForm.Lbl(t.ToUpperInvariant(),Theme.F(8,FontStyle.Bold),Theme.Gold,x,y); }
 }
}
