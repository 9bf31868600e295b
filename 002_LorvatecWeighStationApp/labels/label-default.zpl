^XA
^CI28
^PW812
^LL1218
^FO40,40^A0N,44,44^FD{DisplayName}^FS
^FO40,110^A0N,70,70^FD{Number}^FS
^FO40,200^GB732,3,3^FS
^FO40,230^A0N,36,36^FDNetto gesamt: {TotalWeight} kg^FS
^FO40,280^A0N,36,36^FDTara je Hub: {Tare} kg^FS
^FO40,330^A0N,36,36^FDHübe: {AcceptedCount} angenommen, {RejectedCount} abgelehnt^FS
^FO40,380^A0N,36,36^FDBehälter: {ContainerCount}^FS
^FO40,430^A0N,36,36^FDReferenz: {Reference}^FS
^FO40,480^A0N,30,30^FD{Fields}^FS
^FO40,540^A0N,30,30^FDGeöffnet: {OpenedAt}^FS
^FO40,580^A0N,30,30^FDAbgeschlossen: {ClosedAt}^FS
^FO40,620^A0N,30,30^FDZeit unsicher: {TimeUncertain}^FS
^FO40,700^BY3^BCN,120,Y,N,N^FD{Number}^FS
^FO40,1150^A0N,24,24^FDStation {StationId} - {Id} - {Version}^FS
^XZ
