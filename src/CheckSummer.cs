/*
 * Runs bytes through a rolling-key XOR and adds each result byte to sum, which wraps at 65536; the
 * key and sum carry over across Process calls.
 */
namespace SerialFirmwareUpdater {
public class CheckSummer {
   private ushort r;
   private ushort c1;
   private ushort c2;
   public   ushort sum;

   public CheckSummer(){
      sum = 0;
      r  = 55665;
      c1 = 52845;
      c2 = 22719;
   }
   public void Process( byte [] c){
      Process(c, 0, (uint)c.Length);      
   }

   public void Process( byte [] c, uint from, uint len){
      for(uint idx = from; idx < (from+len); idx++){
         byte cipher = (byte)(c[idx] ^ (byte)(r >> 8));
         // The next key comes from this output byte, so bytes must be fed in order.
         this.r = (ushort)((((ushort)(cipher +  r) )* this.c1) + this.c2);
         this.sum += cipher;
      }
   }
}
}
