/*
 * Tracks a row's swipe offset, with delete space on the positive side and edit space on the
 * negative side, and snaps it on release.
 */
namespace OblaRo.App;

sealed class SwipeRevealState(double deleteWidth,double editWidth)
{
public double Offset{get;private set;}
public bool Horizontal{get;private set;}
public bool Vertical{get;private set;}
double origin;
public void Begin(){origin=Offset;Horizontal=Vertical=false;}
public void Move(double dx,double dy)
{
if(!Horizontal&&!Vertical&&Math.Max(Math.Abs(dx),Math.Abs(dy))>=8){Horizontal=Math.Abs(dx)>Math.Abs(dy)*1.25;Vertical=!Horizontal;}
if(Horizontal)Offset=Math.Clamp(origin+dx,-editWidth,deleteWidth);
}
public void End()
{
const double Threshold=32;
// The snap threshold is min(32, 35% of the width). A deleteWidth of 80 gives 28, so an offset of
// 30 snaps to 80. Vertical gestures restore origin.
Offset=Horizontal?Offset>Math.Min(Threshold,deleteWidth*.35)?deleteWidth:Offset<-Math.Min(Threshold,editWidth*.35)?-editWidth:0:origin;
}
public void Cancel(){Offset=origin;Horizontal=Vertical=false;}
public void Close(){Offset=0;origin=0;}
}
