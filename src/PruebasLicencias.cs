/*
 * Exercises the licence engine with the private key read from keyPath. It covers the free
 * per-batch limits, signed activation bound to a folder, machine id and installation id, and
 * rejection of tampered, expired or foreign-signed licences. It also covers how durations are
 * recognised. All engines share one cache folder, and each passed check is appended to the output
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MultienviosPortable
{
	public static class PruebasLicencias
	{
		static void Check(bool condition, string name, List<string> report)
		{
			if (!condition) throw new Exception(name);
			report.Add("OK · " + name);
		}
		/// <summary>
		/// Returns true when the action throws an exception of any type, so any failure counts as a
		/// rejection.
		/// </summary>
		static bool Rechaza(Action action)
		{
			try{action();return false;}catch{return true;}
		}
		public static void Ejecutar(string output, string keyPath)
		{
			var report=new List<string>();
			string root=Path.Combine(Path.GetDirectoryName(output),"licencias-"+Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(root);
			string copyA=Path.Combine(root,"Original"), copyB=Path.Combine(root,"Copia"), cache=Path.Combine(root,"Cupo");
			Directory.CreateDirectory(copyA);
			Directory.CreateDirectory(copyB);
			string privateKey=File.ReadAllText(keyPath);
			// The engine is bound to the copyA folder, machine "PC-A" and installation "INST-1".
			// Later engines change one of these to test binding.
			var motor=new MotorLicencias(copyA,cache,"PC-A","INST-1",null);
			Check(FirmaLicencias.LeerSolicitud(motor.Solicitud(null)).Element("Producto").Value=="RENDALIA-MULTIENVIOS-1","Solicitud de activación válida",report);
			Check(motor.Consultar().Mensajes==10 && motor.Consultar().Adjuntos==1,"Gratis permite 10 mensajes y un adjunto por lote",report);
			// An attachment send also counts as a message: one attachment plus nine plain sends
			// reach 10, so the eleventh is refused.
			motor.ComenzarLote();motor.Consumir(true);
			Check(Rechaza(()=>motor.Consumir(true)),"Bloquear segundo adjunto dentro del mismo lote",report);
			for(int i=0;i<9;i++)motor.Consumir(false);
			Check(Rechaza(()=>motor.Consumir(false)),"Bloquear intento once dentro del mismo lote",report);
			motor.ComenzarLote();motor.Consumir(true);
			// After a new batch and one send, Consultar still shows 10 and 1, so it reports the
			// per-batch limits rather than what remains.
			Check(motor.Consultar().Mensajes==10 && motor.Consultar().Adjuntos==1,"Nuevo lote gratuito recupera sus límites completos",report);
			// A fresh engine on the same folder and cache stands for a restart, and the free
			// limits must not carry over.
			var restarted=new MotorLicencias(copyA,cache,"PC-A","INST-1",null);
			restarted.ComenzarLote();restarted.ComprobarLote(10,1);
			Check(restarted.Consultar().Mensajes==10,"La edición gratis no se agota entre lotes ni reinicios",report);
			// ComprobarLote takes message and attachment counts, and exceeding either limit, 11 or
			// 2, must throw.
			Check(Rechaza(()=>motor.ComprobarLote(11,1)) && Rechaza(()=>motor.ComprobarLote(10,2)),"Comprobar lote aplica ambos límites gratuitos",report);
			// Issued with a null expiry and 0 months, which the later checks show is read as a
			// permanent licence.
			string licence=FirmaLicencias.Emitir(motor.Solicitud(null),privateKey,"Cliente de prueba",true,null,0);
			motor.Activar(licence);
			Check(motor.Consultar().Completa,"Licencia firmada activa Pro",report);
			motor.Consumir(true);
			Check(motor.Consultar().Completa,"Plan completo no está limitado por los lotes gratuitos",report);
			// Each of the next three engines changes exactly one binding value: folder, machine or
			// installation. Each must refuse the same licence.
			var copy=new MotorLicencias(copyB,cache,"PC-A","INST-1",null);
			Check(Rechaza(()=>copy.Activar(licence)),"Licencia rechazada al moverla a otra carpeta",report);
			var otherPc=new MotorLicencias(copyA,cache,"PC-B","INST-1",null);
			Check(Rechaza(()=>otherPc.Activar(licence)),"Licencia rechazada en otra PC",report);
			var otherInstall=new MotorLicencias(copyA,cache,"PC-A","INST-2",null);
			Check(Rechaza(()=>otherInstall.Activar(licence)),"Licencia rechazada en otra instalación",report);
			// The licence is dot-separated and its second part is the base64 payload. Changing the
			// client name and re-encoding it without re-signing must fail verification.
			string[] parts=licence.Split('.');
			string payload=Encoding.UTF8.GetString(FirmaLicencias.UnB64(parts[1])).Replace("Cliente de prueba","Intruso");
			parts[1]=FirmaLicencias.B64(Encoding.UTF8.GetBytes(payload));
			string altered=string.Join(".",parts);
			Check(Rechaza(()=>motor.Activar(altered)),"Detectar contenido alterado sin firma válida",report);
			string expired=FirmaLicencias.Emitir(motor.Solicitud(null),privateKey,"Caducada",true,DateTime.UtcNow.AddDays(-1),0);
			Check(Rechaza(()=>motor.Activar(expired)),"Rechazar licencia caducada",report);
			// Rsa() supplies a new key pair, so a licence signed with its private key must fail
			// against the built-in public key.
			using(RSACryptoServiceProvider other=FirmaLicencias.Rsa())
			{
				string fake=FirmaLicencias.Emitir(motor.Solicitud(null),other.ToXmlString(true),"Firma ajena",true,null,0);
				Check(Rechaza(()=>motor.Activar(fake)),"Rechazar firma generada con una clave ajena",report);
			}
			// With months 0, an expiry one month ahead is recognised as "1 mes" and offers an
			// extension. Twelve months ahead is recognised as "12 meses" with no extension.
			string monthlyLicence=FirmaLicencias.Emitir(motor.Solicitud(null),privateKey,"Mensual anterior",true,DateTime.UtcNow.AddMonths(1),0);
			var monthly=EstadoLicencia.DesdePayload(FirmaLicencias.Verificar(monthlyLicence,FirmaLicencias.Publica()));
			Check(monthly.Tipo=="1 mes" && monthly.PuedeAmpliar && monthly.VenceUtc!=null,"Reconocer licencia mensual anterior y ofrecer ampliación",report);
			string yearlyLicence=FirmaLicencias.Emitir(motor.Solicitud(null),privateKey,"Anual anterior",true,DateTime.UtcNow.AddMonths(12),0);
			var yearly=EstadoLicencia.DesdePayload(FirmaLicencias.Verificar(yearlyLicence,FirmaLicencias.Publica()));
			Check(yearly.Tipo=="12 meses" && !yearly.PuedeAmpliar,"Reconocer licencia anual anterior",report);
			var permanent=EstadoLicencia.DesdePayload(FirmaLicencias.Verificar(licence,FirmaLicencias.Publica()));
			Check(permanent.Tipo=="Permanente" && permanent.VenceUtc==null && !permanent.PuedeAmpliar,"Mostrar licencia permanente sin vencimiento",report);
			string currentLicence=File.ReadAllText(motor.RutaLicencia);
			// Solicitud(12) asks for a 12-month extension, and creating that request must leave
			// the installed licence file byte-for-byte unchanged.
			string extendRequest=motor.Solicitud(12);
			Check((string)FirmaLicencias.LeerSolicitud(extendRequest).Element("DuracionSolicitadaMeses")=="12" && File.ReadAllText(motor.RutaLicencia)==currentLicence,"Solicitud de ampliación no modifica la licencia activa",report);
			// Here the duration of 12 months is signed into the licence itself and read back as
			// DuracionMeses.
			string newYearlyLicence=FirmaLicencias.Emitir(extendRequest,privateKey,"Anual nueva",true,DateTime.UtcNow.AddMonths(12),12);
			var newYearly=EstadoLicencia.DesdePayload(FirmaLicencias.Verificar(newYearlyLicence,FirmaLicencias.Publica()));
			Check(newYearly.DuracionMeses==12 && newYearly.Tipo=="12 meses","Nueva licencia incluye la duración firmada",report);
			// Each activation replaces the installed licence, so Consultar follows from the
			// monthly licence to the yearly one.
			motor.Activar(monthlyLicence);
			Check(motor.Consultar().Tipo=="1 mes","Consultar muestra duración de la licencia mensual instalada",report);
			motor.Activar(newYearlyLicence);
			Check(motor.Consultar().Tipo=="12 meses" && !motor.Consultar().PuedeAmpliar,"Activar la ampliación actualiza el estado a 12 meses",report);
			File.AppendAllLines(output,report,new UTF8Encoding(true));
		}
	}
}
