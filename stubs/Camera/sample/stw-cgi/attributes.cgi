<?xml version="1.0" encoding="UTF-8"?>
<capabilities xmlns="urn:stand-in-camera:attributes">
  <attributes>
    <group name="System">
      <category name="Property">
        <attribute name="ModelName" type="string" value="STAND-IN-AI-6000"/>
        <attribute name="ModelType" type="string" value="Camera"/>
      </category>
      <category name="Support">
        <attribute name="OpenSDK" type="bool" value="True"/>
      </category>
    </group>
    <group name="Image">
      <category name="Support">
        <channel number="0">
          <attribute name="ImageSettings" type="bool" value="True"/>
          <attribute name="SimpleFocus" type="bool" value="True"/>
          <attribute name="IRLED" type="bool" value="True"/>
          <attribute name="DayNight" type="bool" value="True"/>
          <attribute name="BackLight" type="enum" value="Off,BLC,WDR"/>
        </channel>
      </category>
    </group>
    <group name="Eventsource">
      <category name="Support">
        <channel number="0">
          <attribute name="ObjectDetection" type="bool" value="True"/>
          <attribute name="MaxIVRule.Line" type="int" value="8"/>
        </channel>
      </category>
    </group>
    <group name="Media">
      <category name="Support">
        <attribute name="MetadataShare" type="bool" value="True"/>
        <channel number="0">
          <attribute name="WiseStream" type="bool" value="True"/>
        </channel>
      </category>
    </group>
  </attributes>
  <cgis>
    <cgi name="image">
      <submenu name="irled">
        <action name="set">
          <parameter name="Channel"><dataType><int min="0" max="0"/></dataType></parameter>
          <parameter name="Mode"><dataType><enum><entry value="Off"/><entry value="On"/><entry value="Auto"/></enum></dataType></parameter>
        </action>
      </submenu>
    </cgi>
    <cgi name="media">
      <submenu name="wisestream">
        <action name="set">
          <parameter name="Channel"><dataType><int min="0" max="0"/></dataType></parameter>
          <parameter name="Mode"><dataType><enum><entry value="Off"/><entry value="Low"/><entry value="Medium"/><entry value="High"/></enum></dataType></parameter>
        </action>
      </submenu>
    </cgi>
  </cgis>
</capabilities>
