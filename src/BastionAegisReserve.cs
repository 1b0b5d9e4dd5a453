/*
 * Tracks a capped shield charge that is granted, drained on each tick and spent on damage.
 * Positive turns NaN, infinity and negative values into zero.
 */
namespace IvoryBastion; using System;
internal sealed class BastionAegisReserve{
 internal float Capacity{get;private set;}
 internal float Charge{get;private set;}
 internal void Grant(float amount,float limit){limit=Positive(limit);amount=Positive(amount);Charge=Math.Min(limit,Charge+amount);Capacity=Math.Min(limit,Math.Max(Charge,amount));}
 internal float Absorb(float damage,float reduction=0f){
  if(float.IsNaN(damage)||float.IsInfinity(damage)||damage<=0f||Charge<=0f)return damage;
  reduction=float.IsNaN(reduction)||float.IsInfinity(reduction)?0f:Math.Max(0f,Math.Min(.95f,reduction));
  // Each point of damage absorbed costs keep charge: with charge 10, reduction 0.5 and damage 30,
  // it absorbs 20, empties the charge and returns 10.
  double keep=1d-reduction;double absorbed=Math.Min(damage,Charge/keep);
  Charge=(float)Math.Max(0d,Charge-absorbed*keep);return (float)Math.Max(0d,damage-absorbed);
 }
 internal void Tick(float delta,float limit){
  limit=Positive(limit);Charge=Math.Min(Charge,limit);Capacity=Math.Min(Capacity,limit);
  if(Charge<=0f||limit<=0f)return;
  // The drain rate runs from limit/60 per second near empty up to limit/10 at full charge.
  float drain=limit/30f*(.5f+2.5f*Charge/limit);Charge=Math.Max(0f,Charge-drain*Positive(delta));
 }
 internal void Receive(float capacity,float charge){Capacity=Positive(capacity);Charge=Math.Min(Capacity,Positive(charge));}
 static float Positive(float v)=>!float.IsNaN(v)&&!float.IsInfinity(v)?Math.Max(0f,v):0f;
}
